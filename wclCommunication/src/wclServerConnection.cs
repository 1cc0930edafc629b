/*
 * Declares the server lifecycle states and the callbacks for client connect, data and disconnect.
 * Because ssClosed is the first member, with value 0, an uninitialized wclServerState field reads
 * as ssClosed.
 */
namespace wclCommunication
{
    public enum wclServerState { ssClosed, ssPreparing, ssListening, ssClosing };

    public delegate void wclServerConnectionProcessorEvent(object Sender, wclServerClientDataConnection Connection);

    public delegate void wclServerConnectionConnectEvent(object Sender, wclServerClientConnection Client, int Error);
    public delegate void wclServerConnectionDataEvent(object Sender, wclServerClientDataConnection Client, byte[] Data);
    public delegate void wclServerConnectionDisconnectEvent(object Sender, wclServerClientConnection Client, int Reason);
}
