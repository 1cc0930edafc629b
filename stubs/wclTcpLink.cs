// Stand-in for the Bluetooth link that connections run over in the larger program, where the
// caller hands in an RFCOMM client or server. This machine has no Bluetooth: the link is a TCP
// connection on 127.0.0.1 only. The server listens on a port of its own choosing (Port, once
// listening), which its clients are given.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using wclCommon;
using wclCommunication;

namespace wclStubs
{
    /// <summary>
    /// One end of the link, shared by the client and the server's per-client connection.
    /// </summary>
    internal class wclTcpSocket
    {
        private Socket FSocket;

        internal static int Error(Exception E)
        {
            if (E is SocketException)
                return wclHelpers.HResultFromWin32((int)((SocketException)E).SocketErrorCode);
            return wclConnectionErrors.WCL_E_CONNECTION_CLOSED;
        }

        /// <summary>
        /// Waits for the task or for Event; returns the wait's result.
        /// </summary>
        internal static uint Wait(IntPtr Event, Task Task, uint Timeout)
        {
            IntPtr[] Handles = new IntPtr[2];
            Handles[0] = Event;
            Handles[1] = ((IAsyncResult)Task).AsyncWaitHandle.SafeWaitHandle.DangerousGetHandle();
            return wclWinAPI.WaitForMultipleObjects(2, Handles, false, Timeout);
        }

        public wclTcpSocket(Socket Socket)
        {
            FSocket = Socket;
        }

        /// <summary>
        /// Reads until Event is set, handing each read to DataReceived; calls Closed when the peer
        /// closes the link or it fails.
        /// </summary>
        public void Communicate(IntPtr Event, Action<byte[]> DataReceived, Action<int> Closed)
        {
            byte[] Buffer = new byte[4096];
            while (true)
            {
                Task<int> Read = FSocket.ReceiveAsync(new ArraySegment<byte>(Buffer), SocketFlags.None);
                if (Wait(Event, Read, wclWinAPI.INFINITE) != wclWinAPI.WAIT_OBJECT_0 + 1)
                    return;

                if (Read.IsFaulted)
                {
                    Closed(Error(Read.Exception.InnerException));
                    return;
                }
                if (Read.Result == 0)
                {
                    Closed(wclConnectionErrors.WCL_E_CONNECTION_CLOSED);
                    return;
                }

                byte[] Data = new byte[Read.Result];
                Array.Copy(Buffer, Data, Data.Length);
                DataReceived(Data);
            }
        }

        public int Close()
        {
            try
            {
                FSocket.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException)
            {
            }
            FSocket.Close();
            return wclErrors.WCL_E_SUCCESS;
        }

        public int GetBufferSize(bool Read, out uint Size)
        {
            Size = (uint)(Read ? FSocket.ReceiveBufferSize : FSocket.SendBufferSize);
            return wclErrors.WCL_E_SUCCESS;
        }

        public int SetBufferSize(bool Read, uint Size)
        {
            try
            {
                if (Read)
                    FSocket.ReceiveBufferSize = (int)Size;
                else
                    FSocket.SendBufferSize = (int)Size;
                return wclErrors.WCL_E_SUCCESS;
            }
            catch (SocketException E)
            {
                return Error(E);
            }
        }

        public int Write(byte[] Data, out uint Written)
        {
            Written = 0;
            try
            {
                Written = (uint)FSocket.Send(Data);
                return wclErrors.WCL_E_SUCCESS;
            }
            catch (SocketException E)
            {
                return Error(E);
            }
        }
    }

    /// <summary>
    /// The link's client: connects to the stand-in server on 127.0.0.1 at Port.
    /// </summary>
    public class wclTcpClient : wclClientDataConnection
    {
        private wclTcpSocket FSocket;

        /// <summary>
        /// Honours Timeout, and gives up when Event (Disconnect) is set.
        /// </summary>
        protected override int HalConnect(IntPtr Event)
        {
            Socket Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            Task Connecting = Socket.ConnectAsync(IPAddress.Loopback, Port);

            uint Res = wclTcpSocket.Wait(Event, Connecting, Timeout);
            if (Res == wclWinAPI.WAIT_OBJECT_0 + 1 && !Connecting.IsFaulted)
            {
                FSocket = new wclTcpSocket(Socket);
                return wclErrors.WCL_E_SUCCESS;
            }

            Socket.Close();
            if (Res == wclWinAPI.WAIT_OBJECT_0)
                return wclConnectionErrors.WCL_E_CONNECTION_TERMINATED_BY_USER;
            if (Res == wclWinAPI.WAIT_TIMEOUT)
                return wclHelpers.HResultFromWin32((int)SocketError.TimedOut);
            return wclTcpSocket.Error(Connecting.Exception.InnerException);
        }

        protected override int HalCommunicate(IntPtr Event)
        {
            FSocket.Communicate(Event, NotifyDataReceived, NotifyClosed);
            return wclErrors.WCL_E_SUCCESS;
        }

        protected override int HalDisconnect()
        {
            return FSocket.Close();
        }

        protected override int HalGetReadBufferSize(out uint Size)
        {
            return FSocket.GetBufferSize(true, out Size);
        }

        protected override int HalGetWriteBufferSize(out uint Size)
        {
            return FSocket.GetBufferSize(false, out Size);
        }

        protected override int HalSetReadBufferSize(uint Size)
        {
            return FSocket.SetBufferSize(true, Size);
        }

        protected override int HalSetWriteBufferSize(uint Size)
        {
            return FSocket.SetBufferSize(false, Size);
        }

        protected override int HalWrite(byte[] Data, out uint Written)
        {
            return FSocket.Write(Data, out Written);
        }

        /// <summary>
        /// The stand-in server's port on 127.0.0.1.
        /// </summary>
        public int Port { get; set; }
    }

    /// <summary>
    /// The link's server: listens on 127.0.0.1 and hands each client it accepts to a
    /// wclTcpServerClient.
    /// </summary>
    public class wclTcpServer : wclServerDataConnection
    {
        private Socket FListener;

        protected override int HalPrepare()
        {
            FListener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                FListener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                FListener.Listen(8);
            }
            catch (SocketException E)
            {
                FListener.Close();
                return wclTcpSocket.Error(E);
            }

            Port = ((IPEndPoint)FListener.LocalEndPoint).Port;
            return wclErrors.WCL_E_SUCCESS;
        }

        protected override int HalListen(IntPtr Event)
        {
            while (true)
            {
                Task<Socket> Accepting = FListener.AcceptAsync();
                if (wclTcpSocket.Wait(Event, Accepting, wclWinAPI.INFINITE) != wclWinAPI.WAIT_OBJECT_0 + 1)
                    return wclErrors.WCL_E_SUCCESS;
                if (Accepting.IsFaulted)
                    return wclTcpSocket.Error(Accepting.Exception.InnerException);

                if (CreateNewClientConnection(Accepting.Result) != wclErrors.WCL_E_SUCCESS)
                    Accepting.Result.Close();
            }
        }

        protected override int HalClose()
        {
            FListener.Close();
            return wclErrors.WCL_E_SUCCESS;
        }

        protected override wclServerClientConnection HalCreateClient()
        {
            return new wclTcpServerClient();
        }

        /// <summary>
        /// The port the server listens on, chosen when it starts listening.
        /// </summary>
        public int Port { get; private set; }
    }

    /// <summary>
    /// The server's connection to one client; Params is the accepted socket.
    /// </summary>
    public class wclTcpServerClient : wclServerClientDataConnection
    {
        private wclTcpSocket FSocket;

        protected override int HalAccept()
        {
            if (!(Params is Socket))
                return wclErrors.WCL_E_INVALID_ARGUMENT;

            FSocket = new wclTcpSocket((Socket)Params);
            return wclErrors.WCL_E_SUCCESS;
        }

        protected override int HalCommunicate(IntPtr Event)
        {
            FSocket.Communicate(Event, NotifyDataReceived, NotifyClosed);
            return wclErrors.WCL_E_SUCCESS;
        }

        protected override int HalDisconnect()
        {
            return FSocket.Close();
        }

        protected override int HalGetReadBufferSize(out uint Size)
        {
            return FSocket.GetBufferSize(true, out Size);
        }

        protected override int HalGetWriteBufferSize(out uint Size)
        {
            return FSocket.GetBufferSize(false, out Size);
        }

        protected override int HalSetReadBufferSize(uint Size)
        {
            return FSocket.SetBufferSize(true, Size);
        }

        protected override int HalSetWriteBufferSize(uint Size)
        {
            return FSocket.SetBufferSize(false, Size);
        }

        protected override int HalWrite(byte[] Data, out uint Written)
        {
            return FSocket.Write(Data, out Written);
        }
    }
}
