/*
 * Declares the callbacks an OBEX server raises for connects, incoming PUTs, progress and
 * disconnects. Handlers answer through the out parameters, and when several handlers are attached,
 * only the last one's value comes back.
 */
using System.IO;

using wclCommon;

namespace wclCommunication
{
    public delegate void wclObexOppServerConnectEvent(object Sender, string Description);

    public delegate void wclObexServerClientPutBeginEvent(object Sender, string Name, string Description, string Mime,
        uint Length, out bool Accept);
    public delegate void wclObexServerClientPutCompletedEvent(object Sender, int Error, Stream Stream, out bool Accept);

    public delegate void wclObexServerClientDisconnectedEvent(object Sender, int Reason, string Description);
    public delegate void wclObexServerClientOperationProgressEvent(object Sender, uint Position, uint Length,
        out bool Continue);
}
