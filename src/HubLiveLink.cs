/*
 * Plain data holders for pairing with a hub: the details a pairing yields, the live link's current
 * state, and an exception that carries a failure kind, HTTP status and server text alongside its
 * message.
 */
using System;

namespace BelreTo
{
    internal sealed class HubPairResult
    {
        public string ServerId;
        public string SourceId;
        public string SourceCredential;
        public string ServerName;
        public string WsUrl;
        public int ProtocolVersion;
    }

    internal sealed class HubLiveLinkState
    {
        public bool Active;
        public string ServerId;
        public string Url;
    }

    internal sealed class HubPairException : Exception
    {
        public readonly HubPairFailureKind Kind;
        public readonly int HttpStatus;
        public readonly string ServerMessage;
        public readonly string TechnicalDetail;
        /// <summary>
        /// A null server message or technical detail becomes an empty string, so readers need no
        /// null checks; an omitted status stays 0.
        /// </summary>
        public HubPairException(HubPairFailureKind kind, string message, int httpStatus = 0, string serverMessage = "", string technicalDetail = "", Exception inner = null)
            : base(message, inner)
        {
            Kind = kind;
            HttpStatus = httpStatus;
            ServerMessage = serverMessage ?? "";
            TechnicalDetail = technicalDetail ?? "";
        }
    }
}
