/*
 * Callback signature that receives a setting key and its new boolean status.
 */
namespace SelvaLin.Client.AddIn.Common.Services;

public delegate void PluginInfoStatusChangedHandler(string key, bool status);
