/*
 * Callback signature that receives only the string key that changed.
 */
namespace SelvaLin.Client.AddIn.Common.Services;

public delegate void StatusChangeHandler(string key);
