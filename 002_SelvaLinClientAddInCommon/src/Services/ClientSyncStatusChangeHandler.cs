/*
 * Delegate type for callbacks that receive a client sync message on a status change.
 */
using SelvaLin.Client.AddIn.Common.Models;

namespace SelvaLin.Client.AddIn.Common.Services;

public delegate void ClientSyncStatusChangeHandler(IClientSyncMessage message);
