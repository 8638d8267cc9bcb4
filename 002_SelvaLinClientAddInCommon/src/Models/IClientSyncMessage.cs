/*
 * Describes a sync message as a text payload tagged with one of three ClientSyncMessageType kinds
 * and the ClientType it concerns.
 */
using SelvaLin.Client.Common.Models.Enums;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public enum ClientSyncMessageType
    {
        ContextMenu,
        PDFConvertedFileNotifactionShown,
        ClientStatus
    }

    public interface IClientSyncMessage
    {
        string Message { get; }

        ClientSyncMessageType MessageType { get; }

        ClientType ClientType { get; }
    }
}
