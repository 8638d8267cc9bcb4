/*
 * Immutable message that carries text, a sync message type and the client type it belongs to,
 * exposed through IClientSyncMessage.
 */
using System;
using SelvaLin.Client.Common.Models.Enums;

namespace SelvaLin.Client.AddIn.Common.Models
{
    public class ClientSyncMessage : IClientSyncMessage
    {
        private readonly string message;
        private readonly ClientSyncMessageType clientSyncMessageType;
        private readonly ClientType clientType;

        public ClientSyncMessage(string message, ClientSyncMessageType clientSyncMessageType, ClientType clientType)
        {
            // A null message throws ArgumentNullException, but an empty string is accepted; the
            // two enum values are stored as given, without checks.
            this.message = message ?? throw new ArgumentNullException("message");
            this.clientSyncMessageType = clientSyncMessageType;
            this.clientType = clientType;
        }

        public string Message => this.message;

        public ClientSyncMessageType MessageType => this.clientSyncMessageType;

        public ClientType ClientType => this.clientType;
    }
}
