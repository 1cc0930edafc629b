/*
 * Implements the server side of a connection framework that subclasses complete through the
 * abstract Hal* hooks. Listen starts a worker thread that runs HalPrepare, reports the result back
 * through an event handshake, and then runs HalListen with a close event. For each incoming
 * client, CreateNewClientConnection posts an accept message to the Receiver and blocks.
 * MessageReceived then creates, wires and accepts the client and stores it in FClients. The data
 * variants deliver received bytes through a posted message, either to an attached processor or to
 * OnData, and the data server re-raises each client's OnData as its own. Processors bind to one
 * connection, write through it piece by piece and unbind on Dispose.
 */
using System;
using System.Collections.Generic;
using wclCommon;
using wclCommunication;
using System.Threading;

namespace wclCommunication
{
    /// <summary>
    /// Abstract listening server that owns the worker thread, the close event and the list of
    /// accepted clients. FState moves from ssClosed to ssPreparing in Listen, then to ssListening
    /// on success, and through ssClosing back to ssClosed in InternalClose.
    /// </summary>
    public abstract class wclServerConnection : wclCustomConnection
    {
        #region Private members

        /// <summary>
        /// Holds only clients whose Accept returned 0. The loop in InternalClose ends only when
        /// each client's Disconnect takes that client out of this list.
        /// </summary>
        internal List<wclServerClientConnection> FClients;
        private wclServerState FState;

        /// <summary>
        /// Manual-reset event created in Listen and handed to HalListen. CreateNewClientConnection
        /// also waits on it, and InternalClose signals it to stop both.
        /// </summary>
        private IntPtr FCloseEvent;
        private Thread FThread;
        /// <summary>
        /// Together with FThreadInitResult, this forms the start-up handshake: the worker stores
        /// HalPrepare's result, then sets this event, and Listen reads the result only after
        /// waking.
        /// </summary>
        private IntPtr FThreadInitDoneEvent;
        private int FThreadInitResult;

        private wclClientConnectionDisconnectEvent FOnClosed;
        private wclServerConnectionConnectEvent FOnConnect;
        private wclServerConnectionDisconnectEvent FOnDisconnect;
        private EventHandler FOnListen;

        #endregion Private members

        #region Private methods

        /// <summary>
        /// Subscribed to every accepted client's OnConnect in SetClientEvents. The sender is always
        /// that client, so the cast holds.
        /// </summary>
        private void ClientConnect(object Sender, int Error)
        {
            DoConnect((wclServerClientConnection)Sender, Error);
        }

        private void ClientDisconnect(object Sender, int Reason)
        {
            DoDisconnect((wclServerClientConnection)Sender, Reason);
        }

        /// <summary>
        /// Body of FThread. When HalPrepare fails, the thread exits straight away without calling
        /// HalListen or HalClose. Otherwise the thread ends only after HalListen returns and
        /// HalClose has run, and that is what FThread.Join in InternalClose waits for.
        /// </summary>
        private void CommunicationThread()
        {
            FThreadInitResult = HalPrepare();
            // The result is stored before the event is set, so Listen never reads
            // FThreadInitResult before HalPrepare has finished.
            wclWinAPI.SetEvent(FThreadInitDoneEvent);
            if (FThreadInitResult == 0)
            {
                // server is listening...
                HalListen(FCloseEvent);

                // close all connections
                HalClose();
            }
        }

        #endregion Private methods

        #region Protected methods

        abstract protected int HalListen(IntPtr Event);
        abstract protected int HalClose();
        abstract protected wclServerClientConnection HalCreateClient();
        abstract protected int HalPrepare();

        /// <summary>
        /// The order matters. The state changes to ssClosing first, so accept messages handled
        /// after this point are refused with WCL_E_CONNECTION_NOT_ACTIVE. The close event is
        /// signalled only after the clients are disconnected, and it releases both HalListen and
        /// any CreateNewClientConnection call still waiting. OnClosed fires last, when State
        /// already reads ssClosed.
        /// </summary>
        protected void InternalClose(int Reason)
        {
            FState = wclServerState.ssClosing;

            // close the receiver
            this.Receiver.Close();

            // disconnect all clients
            while (FClients.Count > 0)
            {
                FClients[0].Disconnect();
            }

            // close the thread and all communication (e.g. sockets)
            wclWinAPI.SetEvent(FCloseEvent);
            // Joining before CloseHandle keeps the close event valid while the worker thread may
            // still be using it inside HalListen.
            FThread.Join();
            FThread = null;

            // cleanup
            wclWinAPI.CloseHandle(FCloseEvent);
            FCloseEvent = IntPtr.Zero;

            FState = wclServerState.ssClosed;
            DoClosed(Reason);
        }

        /// <summary>
        /// Hands Params for a new client to the Receiver side and blocks until the accept has been
        /// handled there or the server starts closing. It returns 0 only when the client was
        /// accepted and added to FClients. Otherwise it returns the error from Post, the accept, or
        /// the wait.
        /// </summary>
        protected int CreateNewClientConnection(object Params)
        {
            IntPtr[] Handles;

            // create event for waiting thread to accept this client
            IntPtr ActionDoneEvent = wclWinAPI.CreateEvent(IntPtr.Zero, true, false, null);
            if (ActionDoneEvent == IntPtr.Zero)
            {
                return wclConnectionErrors.WCL_E_CONNECTION_UNABLE_CREATE_INIT_EVENT;
            }

            // set the event result to Success
            wclClientConnectionAcceptMessage.ResultWrapper Wrapper = new wclClientConnectionAcceptMessage.ResultWrapper();
            // Wrapper travels inside the message, and Wrapper.Result is read back here after
            // ActionDoneEvent is signalled.
            Wrapper.Result = 0;

            // events to wait on
            Handles = new IntPtr[2];
            Handles[0] = ActionDoneEvent;
            // Adding the close event to the wait set means InternalClose can release a thread that
            // is blocked here.
            Handles[1] = FCloseEvent;

            wclClientConnectionAcceptMessage Msg = new wclClientConnectionAcceptMessage(ActionDoneEvent, Wrapper, Params);
            // If Post fails, no wait happens, and Post's error code is what the method returns.
            int Result = this.Receiver.Post(Msg, false);

            if (Result == 0)
            {
                // With waitAny and an infinite timeout (uint.MaxValue), the return value is the
                // index of the handle that fired. For example, 0 means the accept finished and 1
                // means the server is closing. Any other value, such as a failed wait, is mapped
                // to WCL_E_CONNECTION_UNEXPECTED.
                uint Waited = wclWinAPI.WaitForMultipleObjects(2, Handles, false, uint.MaxValue);

                if (Waited == 0)
                {
                    Result = Wrapper.Result;
                }
                else if (Waited == 1)
                {
                    Result = wclConnectionErrors.WCL_E_CONNECTION_CLOSED;
                }
                else
                {
                    Result = wclConnectionErrors.WCL_E_CONNECTION_UNEXPECTED;
                }
            }

            // Release runs on every path, including after a failed Post.
            Msg.Release();

            return Result;
        }

        protected override void MessageReceived(wclMessage Message)
        {
            base.MessageReceived(Message);
            if (Message.Category == wclMessage.WCL_MSG_CATEGORY_CONNECTION)
            {
                switch (Message.Id)
                {
                    case wclConnectionMessage.WCL_MSG_ID_CONNECTION_CLIENT_ACCEPT:

                        // This default stays in place when Accept throws, because the exception is
                        // swallowed below.
                        int Result = wclConnectionErrors.WCL_E_CONNECTION_UNABLE_CREATE_OR_INIT_CLIENT;
                        wclServerClientConnection Client;

                        // Covers an accept message that arrives after InternalClose has set
                        // ssClosing or the server is otherwise not listening. No client object is
                        // created in that case.
                        if (FState != wclServerState.ssListening)
                        {
                            Result = wclConnectionErrors.WCL_E_CONNECTION_NOT_ACTIVE;
                        }
                        else
                        {
                            Client = this.HalCreateClient();
                            if (Client != null)
                            {
                                // Handlers are wired before Accept runs, so OnConnect or
                                // OnDisconnect raised from inside Accept still reach the server's
                                // events.
                                SetClientEvents(Client);

                                try
                                {
                                    Result = Client.Accept(this, ((wclClientConnectionAcceptMessage)Message).Params);
                                }
                                catch { };

                                if (Result == 0)
                                {
                                    // Only a client that Accept approved is stored. Its index in
                                    // FClients is what the indexer and ClientsCount expose.
                                    FClients.Add(Client);
                                }
                            }
                            else
                            {
                                Result = wclConnectionErrors.WCL_E_CONNECTION_UNABLE_FIND_CLIENT_CLASS;
                            }
                        }

                        ((wclClientConnectionAcceptMessage)Message).SetRes(Result);

                        break;
                }
            }
        }

        /// <summary>
        /// Raised once per InternalClose, after the thread is joined and the state is ssClosed.
        /// Reason is 0 when Close requested the shutdown.
        /// </summary>
        protected virtual void DoClosed(int Reason)
        {
            if (FOnClosed != null)
                FOnClosed(this, Reason);
        }

        /// <summary>
        /// Reached through ClientConnect, with Error passed on unchanged from the client's
        /// OnConnect.
        /// </summary>
        protected virtual void DoConnect(wclServerClientConnection Client, int Error)
        {
            if (FOnConnect != null)
                FOnConnect(this, Client, Error);
        }

        protected virtual void DoDisconnect(wclServerClientConnection Client, int Reason)
        {
            if (FOnDisconnect != null)
                FOnDisconnect(this, Client, Reason);
        }

        protected virtual void DoListen()
        {
            if (FOnListen != null)
                FOnListen(this, EventArgs.Empty);
        }

        /// <summary>
        /// wclServerDataConnection overrides this to add its OnData hook, and overrides are
        /// expected to call base so that connect and disconnect forwarding stays in place.
        /// </summary>
        protected virtual void SetClientEvents(wclServerClientConnection Client)
        {
            Client.OnConnect += ClientConnect;
            Client.OnDisconnect += ClientDisconnect;
        }

        #endregion Protected methods

        #region Constructor, destructor

        /// <summary>
        /// A new server starts in ssClosed, with no thread and no event handles, so only Listen can
        /// move it on.
        /// </summary>
        public wclServerConnection()
        {
            FClients = new List<wclServerClientConnection>();
            FState = wclServerState.ssClosed;
            FCloseEvent = IntPtr.Zero;
            FThread = null;
            FThreadInitDoneEvent = IntPtr.Zero;
            FThreadInitResult = 0;

            FOnClosed = null;
            FOnConnect = null;
            FOnDisconnect = null;
            FOnListen = null;
        }

        /// <summary>
        /// Close has an effect only when FState is ssListening, so finalizing a server that was
        /// never started just clears the list.
        /// </summary>
        ~wclServerConnection()
        {
            this.Close();
            FClients.Clear();
            FClients = null;
        }

        #endregion Constructor, destructor

        #region Public methods

        public int Close()
        {
            // Only a listening server can be closed. Calling this on a closed or preparing server
            // returns WCL_E_CONNECTION_CLOSED and changes nothing.
            if (FState != wclServerState.ssListening)
            {
                return wclConnectionErrors.WCL_E_CONNECTION_CLOSED;
            }

            // Close passes 0 as the reason, so OnClosed handlers see 0 for a shutdown the caller
            // requested.
            InternalClose(0);

            return 0;
        }

        /// <summary>
        /// Builds its resources in order: Receiver, close event, init-done event, thread, and then
        /// HalPrepare via the handshake. If any step fails, everything built so far is released and
        /// the state returns to ssClosed. On success the method returns 0 after setting ssListening
        /// and raising OnListen.
        /// </summary>
        public int Listen()
        {
            if (FState != wclServerState.ssClosed)
            {
                return wclConnectionErrors.WCL_E_CONNECTION_ACTIVE;
            }

            // ssPreparing makes a second Listen call fail with WCL_E_CONNECTION_ACTIVE until this one
            // has finished.
            FState = wclServerState.ssPreparing;

            int Result = this.Receiver.Open();

            if (Result == 0)
            {
                FCloseEvent = wclWinAPI.CreateEvent(IntPtr.Zero, true, false, null);
                if (FCloseEvent == IntPtr.Zero)
                {
                    Result = wclConnectionErrors.WCL_E_CONNECTION_UNABLE_CREATE_TERMINATE_EVENT;
                }
                else
                {
                    FThreadInitResult = 0;
                    FThreadInitDoneEvent = wclWinAPI.CreateEvent(IntPtr.Zero, true, false, null);
                    if (FThreadInitDoneEvent == IntPtr.Zero)
                    {
                        Result = wclConnectionErrors.WCL_E_CONNECTION_UNABLE_CREATE_INIT_EVENT;
                    }
                    else
                    {
                        try
                        {
                            // Only constructing the Thread object is guarded here. Start is called
                            // later, once Result is still 0.
                            FThread = new Thread(CommunicationThread);
                        }
                        catch
                        {
                            Result = wclConnectionErrors.WCL_E_CONNECTION_UNABLE_START_COMMUNICATION;
                        }

                        if (Result == 0)
                        {
                            FThread.Start();
                            // Blocks until CommunicationThread has run HalPrepare and signalled
                            // the event. The wait is unbounded, because HalPrepare's duration is
                            // not limited here.
                            wclWinAPI.WaitForSingleObject(FThreadInitDoneEvent, uint.MaxValue);

                            if (FThreadInitResult == 0)
                            {
                                FState = wclServerState.ssListening;
                                DoListen();
                            }

                            // A nonzero result from HalPrepare flows into the cleanup below. By
                            // then the worker thread has already exited without listening.
                            Result = FThreadInitResult;
                        }

                        // The handshake event is needed only during start-up, so it is closed on
                        // both the success and failure paths.
                        wclWinAPI.CloseHandle(FThreadInitDoneEvent);
                        FThreadInitDoneEvent = IntPtr.Zero;
                    }

                    if (Result != 0)
                    {
                        wclWinAPI.CloseHandle(FCloseEvent);
                        FCloseEvent = IntPtr.Zero;
                    }
                }

                if (Result != 0)
                {
                    this.Receiver.Close();
                }
            }

            if (Result != 0)
            {
                FState = wclServerState.ssClosed;
            }

            return Result;
        }

        #endregion Public methods

        #region Public properties

        /// <summary>
        /// Returns null rather than throwing when Index is out of range. For example, with 3
        /// clients, an Index of 3 gives 3 &gt; 2 and returns null. With no clients, an Index of 0
        /// gives 0 &gt; -1 and also returns null.
        /// </summary>
        public wclServerClientConnection this[int Index]
        {
            get
            {
                if ((Index < 0) || (Index > (FClients.Count - 1)))
                {
                    return null;
                }

                return FClients[Index];
            }
        }

        public int ClientsCount
        {
            get { return FClients.Count; }
        }

        public wclServerState State
        {
            get { return FState; }
        }

        /// <summary>
        /// Raised by DoClosed. Handlers are added and removed without a lock by retrying the
        /// compare-exchange until the field has not changed between the read and the swap. Every
        /// event accessor in this file uses the same loop.
        /// </summary>
        public event wclClientConnectionDisconnectEvent OnClosed
        {
            add
            {
                wclClientConnectionDisconnectEvent Old;
                wclClientConnectionDisconnectEvent Cur = FOnClosed;

                do
                {
                    Old = Cur;
                    wclClientConnectionDisconnectEvent Rep = (wclClientConnectionDisconnectEvent)Delegate.Combine(Old, value);
                    // CompareExchange returns the value the field held before the call. It equals
                    // Old only when Rep was actually stored, which ends the loop.
                    Cur = Interlocked.CompareExchange(ref FOnClosed, Rep, Old);
                }
                while (Cur != Old);
            }
            remove
            {
                wclClientConnectionDisconnectEvent Old;
                wclClientConnectionDisconnectEvent Cur = FOnClosed;
                do
                {
                    Old = Cur;
                    wclClientConnectionDisconnectEvent Rep = (wclClientConnectionDisconnectEvent)Delegate.Remove(Old, value);
                    Cur = Interlocked.CompareExchange(ref FOnClosed, Rep, Old);
                }
                while (Cur != Old);
            }
        }

        /// <summary>
        /// Raised through DoConnect whenever an accepted client's OnConnect fires, and it receives
        /// both the server and that client.
        /// </summary>
        public event wclServerConnectionConnectEvent OnConnect
        {
            add
            {
                wclServerConnectionConnectEvent Old;
                wclServerConnectionConnectEvent Cur = FOnConnect;

                do
                {
                    Old = Cur;
                    wclServerConnectionConnectEvent Rep = (wclServerConnectionConnectEvent)Delegate.Combine(Old, value);
                    Cur = Interlocked.CompareExchange(ref FOnConnect, Rep, Old);
                }
                while (Cur != Old);
            }
            remove
            {
                wclServerConnectionConnectEvent Old;
                wclServerConnectionConnectEvent Cur = FOnConnect;
                do
                {
                    Old = Cur;
                    wclServerConnectionConnectEvent Rep = (wclServerConnectionConnectEvent)Delegate.Remove(Old, value);
                    Cur = Interlocked.CompareExchange(ref FOnConnect, Rep, Old);
                }
                while (Cur != Old);
            }
        }

        /// <summary>
        /// Raised through DoDisconnect from each client's OnDisconnect, including the disconnects
        /// that InternalClose triggers.
        /// </summary>
        public event wclServerConnectionDisconnectEvent OnDisconnect
        {
            add
            {
                wclServerConnectionDisconnectEvent Old;
                wclServerConnectionDisconnectEvent Cur = FOnDisconnect;

                do
                {
                    Old = Cur;
                    wclServerConnectionDisconnectEvent Rep = (wclServerConnectionDisconnectEvent)Delegate.Combine(Old, value);
                    Cur = Interlocked.CompareExchange(ref FOnDisconnect, Rep, Old);
                }
                while (Cur != Old);
            }
            remove
            {
                wclServerConnectionDisconnectEvent Old;
                wclServerConnectionDisconnectEvent Cur = FOnDisconnect;
                do
                {
                    Old = Cur;
                    wclServerConnectionDisconnectEvent Rep = (wclServerConnectionDisconnectEvent)Delegate.Remove(Old, value);
                    Cur = Interlocked.CompareExchange(ref FOnDisconnect, Rep, Old);
                }
                while (Cur != Old);
            }
        }

        /// <summary>
        /// Raised once per successful Listen, after the state has become ssListening.
        /// </summary>
        public event EventHandler OnListen
        {
            add
            {
                EventHandler Old;
                EventHandler Cur = FOnListen;

                do
                {
                    Old = Cur;
                    EventHandler Rep = (EventHandler)Delegate.Combine(Old, value);
                    Cur = Interlocked.CompareExchange(ref FOnListen, Rep, Old);
                }
                while (Cur != Old);
            }
            remove
            {
                EventHandler Old;
                EventHandler Cur = FOnListen;
                do
                {
                    Old = Cur;
                    EventHandler Rep = (EventHandler)Delegate.Remove(Old, value);
                    Cur = Interlocked.CompareExchange(ref FOnListen, Rep, Old);
                }
                while (Cur != Old);
            }
        }

        #endregion Public properties
    }

    /// <summary>
    /// Server-side client that carries data. Bytes reported by the subclass are posted as a message
    /// and handled in MessageReceived, which passes them to the attached processor or else to
    /// OnData.
    /// </summary>
    public abstract class wclServerClientDataConnection : wclServerClientConnection
    {
        #region Private members

        /// <summary>
        /// Set and cleared only by wclCustomServerClientDataProcessor's constructor and Free. While
        /// it is non-null, incoming data goes to the processor and OnData is not raised.
        /// </summary>
        internal wclCustomServerClientDataProcessor FProcessor;

        private wclConnectionDataEvent FOnData;

        #endregion Private members

        #region Protected methods

        abstract protected int HalGetReadBufferSize(out uint Size);
        abstract protected int HalGetWriteBufferSize(out uint Size);
        abstract protected int HalSetReadBufferSize(uint Size);
        abstract protected int HalSetWriteBufferSize(uint Size);
        abstract protected int HalWrite(byte[] Data, out uint Written);

        /// <summary>
        /// Subclasses call this with received bytes. Delivery happens later, in MessageReceived,
        /// rather than on the calling thread.
        /// </summary>
        protected void NotifyDataReceived(byte[] Data)
        {
            wclConnectionDataMessage Msg = new wclConnectionDataMessage(Data);
            this.Receiver.Post(Msg, false);
            Msg.Release();
        }

        protected override void MessageReceived(wclMessage Message)
        {
            base.MessageReceived(Message);
            if (Message.Category == wclMessage.WCL_MSG_CATEGORY_CONNECTION)
            {
                switch (Message.Id)
                {
                    case wclConnectionMessage.WCL_MSG_ID_CONNECTION_DATA:

                        // Data messages that are handled after the client has disconnected are
                        // discarded.
                        if (!Disconnected)
                        {
                            wclConnectionDataMessage Msg = (wclConnectionDataMessage)Message;
                            if (FProcessor != null)
                            {
                                FProcessor.ProcessData(Msg.Data);
                            }
                            else
                            {
                                DoData(Msg.Data);
                            }
                        }

                        break;
                }
            }
        }

        // This function must be overriden to accept only appropriate server connection objects
        internal override int Accept(wclServerConnection Server, object Params)
        {
            // A data client can only be accepted by a data server; any other server gets
            // WCL_E_INVALID_ARGUMENT.
            if (!(Server is wclServerDataConnection))
            {
                // This return is what a plain wclServerConnection that is not a data server gets
                // when it tries to accept this client.
                return wclErrors.WCL_E_INVALID_ARGUMENT;
            }

            return base.Accept(Server, Params);
        }

        /// <summary>
        /// Raised only when no processor is attached. The server-side wclServerDataConnection
        /// subscribes here to relay the data.
        /// </summary>
        protected virtual void DoData(byte[] Data)
        {
            if (FOnData != null)
                FOnData(this, Data);
        }


        #endregion Protected methods

        #region Constructor, destructor

        public wclServerClientDataConnection()
        {
            FProcessor = null;

            FOnData = null;
        }

        #endregion Constructor, destructor

        #region Public methods

        public int GetReadBufferSize(out uint Size)
        {
            // Size is zeroed first so it holds a defined value even when
            // WCL_E_CONNECTION_NOT_ACTIVE is returned.
            Size = 0;

            if (Disconnected)
            {
                return wclConnectionErrors.WCL_E_CONNECTION_NOT_ACTIVE;
            }

            return HalGetReadBufferSize(out Size);
        }

        public int GetWriteBufferSize(out uint Size)
        {
            Size = 0;

            if (Disconnected)
            {
                return wclConnectionErrors.WCL_E_CONNECTION_NOT_ACTIVE;
            }

            return HalGetWriteBufferSize(out Size);
        }

        /// <summary>
        /// Setters check only the connection state and pass Size to the Hal hook as it is. Any
        /// range rules are left to the subclass.
        /// </summary>
        public int SetReadBufferSize(uint Size)
        {
            if (Disconnected)
            {
                return wclConnectionErrors.WCL_E_CONNECTION_NOT_ACTIVE;
            }

            return HalSetReadBufferSize(Size);
        }

        public int SetWriteBufferSize(uint Size)
        {
            if (Disconnected)
            {
                return wclConnectionErrors.WCL_E_CONNECTION_NOT_ACTIVE;
            }

            return HalSetWriteBufferSize(Size);
        }

        public int Write(byte[] Data, out uint Written)
        {
            // Written is 0 on every early return. The Disconnected check comes before the argument
            // check, so a disconnected client reports NOT_ACTIVE even for empty data.
            Written = 0;

            if (Disconnected)
            {
                return wclConnectionErrors.WCL_E_CONNECTION_NOT_ACTIVE;
            }

            // Null or empty data is rejected with WCL_E_INVALID_ARGUMENT before HalWrite is reached.
            if ((Data == null) || (Data.Length == 0))
            {
                return wclErrors.WCL_E_INVALID_ARGUMENT;
            }

            return HalWrite(Data, out Written);
        }

        #endregion Public methods

        #region Public properties

        /// <summary>
        /// Read-only. A processor is attached by constructing a wclCustomServerClientDataProcessor
        /// on this connection and detached by disposing it.
        /// </summary>
        public wclCustomServerClientDataProcessor Processor
        {
            get { return FProcessor; }
        }

        #endregion Public properties

        #region Public events

        public event wclConnectionDataEvent OnData
        {
            add
            {
                wclConnectionDataEvent Old;
                wclConnectionDataEvent Cur = FOnData;

                do
                {
                    Old = Cur;
                    wclConnectionDataEvent Rep = (wclConnectionDataEvent)Delegate.Combine(Old, value);
                    Cur = Interlocked.CompareExchange(ref FOnData, Rep, Old);
                }
                while (Cur != Old);
            }
            remove
            {
                wclConnectionDataEvent Old;
                wclConnectionDataEvent Cur = FOnData;
                do
                {
                    Old = Cur;
                    wclConnectionDataEvent Rep = (wclConnectionDataEvent)Delegate.Remove(Old, value);
                    Cur = Interlocked.CompareExchange(ref FOnData, Rep, Old);
                }
                while (Cur != Old);
            }
        }

        #endregion Public events
    }

    /// <summary>
    /// Server whose clients carry data. It relays each client's data through its own OnData, which
    /// also reports the sending client.
    /// </summary>
    public abstract class wclServerDataConnection : wclServerConnection
    {
        #region Private members

        private wclServerConnectionDataEvent FOnData;

        #endregion

        #region Private methods

        /// <summary>
        /// Client data that arrives while the server is not listening, for example during
        /// ssClosing, is not passed on.
        /// </summary>
        private void ClientData(object Sender, byte[] Data)
        {
            if (State == wclServerState.ssListening)
            {
                DoData((wclServerClientDataConnection)Sender, Data);
            }
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// The cast requires HalCreateClient of a data server to return
        /// wclServerClientDataConnection objects. This matches the type check in the client's
        /// Accept.
        /// </summary>
        protected override void SetClientEvents(wclServerClientConnection Client)
        {
            base.SetClientEvents(Client);
            ((wclServerClientDataConnection)Client).OnData += ClientData;            
        }

        /// <summary>
        /// Receives only data that reached the client's OnData, so clients with an attached
        /// processor never show up here.
        /// </summary>
        protected virtual void DoData(wclServerClientDataConnection Client, byte[] Data)
        {
            if (FOnData != null)
                FOnData(this, Client, Data);
        }

        #endregion Protected methods

        #region Constructor, destructor

        public wclServerDataConnection()
        {
            FOnData = null;
        }

        #endregion Constructor, destructor

        #region Public events

        public event wclServerConnectionDataEvent OnData
        {
            add
            {
                wclServerConnectionDataEvent Old;
                wclServerConnectionDataEvent Cur = FOnData;

                do
                {
                    Old = Cur;
                    wclServerConnectionDataEvent Rep = (wclServerConnectionDataEvent)Delegate.Combine(Old, value);
                    Cur = Interlocked.CompareExchange(ref FOnData, Rep, Old);
                }
                while (Cur != Old);
            }
            remove
            {
                wclServerConnectionDataEvent Old;
                wclServerConnectionDataEvent Cur = FOnData;
                do
                {
                    Old = Cur;
                    wclServerConnectionDataEvent Rep = (wclServerConnectionDataEvent)Delegate.Remove(Old, value);
                    Cur = Interlocked.CompareExchange(ref FOnData, Rep, Old);
                }
                while (Cur != Old);
            }
        }

        #endregion
    }

    /// <summary>
    /// Base for data processors bound to a single connection. Free, which unbinds the processor,
    /// runs at most once, whether it is triggered by Dispose or by the finalizer.
    /// </summary>
    public abstract class wclCustomDataProcessor : IDisposable
    {
        #region Private members

        private bool FDisposed;

        #endregion Private members

        #region Private methods

        /// <summary>
        /// FDisposed makes repeated Dispose calls, and a later finalizer run, return without
        /// calling Free again.
        /// </summary>
        private void Dispose(bool Disposing)
        {
            if (FDisposed)
            {
                return;
            }

            Free();

            FDisposed = true;
        }

        #endregion Private methods

        #region Protected methods

        abstract protected void Free();

        /// <summary>
        /// Called by the connection with every received buffer in place of raising its OnData
        /// event.
        /// </summary>
        abstract protected internal void ProcessData(byte[] Data);

        abstract protected int WriteData(byte[] Data, out uint Written);

        /// <summary>
        /// Sends all of Data through WriteData, which may take only part of it on each call.
        /// Returns WCL_E_INVALID_ARGUMENT for null or empty data, otherwise the first failure or 0.
        /// </summary>
        protected int Write(byte[] Data)
        {
            if ((Data == null) || (Data.Length == 0))
            {
                return wclErrors.WCL_E_INVALID_ARGUMENT;
            }

            // eventually write all the data
            uint SendPos = 0;
            uint Written;

            int Result = 0;

            byte[] SendData;
            // Keeps sending the unsent tail until every byte is accepted or WriteData fails. For
            // example, with 10 bytes where WriteData takes 4, SendPos becomes 4 and the next pass
            // sends the remaining 6. If that pass takes all 6, SendPos reaches 10 and the loop
            // ends.
            while ((SendPos < Data.Length) && (Result == 0))
            {
                // WriteData always receives an array that starts at the first unsent byte, so the
                // tail is copied into a fresh buffer on each pass.
                SendData = new byte[Data.Length - SendPos];
                Array.Copy(Data, SendPos, SendData, 0, Data.Length - SendPos);
                Result = this.WriteData(SendData, out Written);
                if (Result == 0)
                {
                    SendPos += Written;
                }
            }

            return Result;
        }

        #endregion Protected methods

        #region Constructor, destructor

        public wclCustomDataProcessor()
        {
            FDisposed = false;
        }

        ~wclCustomDataProcessor()
        {
            Dispose(false);
        }

        #endregion Constructor, destructor

        #region Public methods

        public void Dispose()
        {
            this.Dispose(true);

            // Suppressing finalization avoids a second Dispose call from the finalizer once Free
            // has already run.
            GC.SuppressFinalize(this);
        }

        #endregion Public methods
    }

    /// <summary>
    /// Client-side processor that binds to a wclClientDataConnection by setting that connection's
    /// FProcessor.
    /// </summary>
    public abstract class wclCustomClientDataProcessor : wclCustomDataProcessor
    {
        #region Private members

        private wclClientDataConnection FConnection;

        #endregion Private members

        #region Protected methods

        /// <summary>
        /// Detaches in both directions; after this, WriteData returns WCL_E_CONNECTION_CLOSED.
        /// </summary>
        override protected void Free()
        {
            FConnection.FProcessor = null;
            FConnection = null;
        }

        /// <summary>
        /// Delegates to the connection's own Write, so that method's checks and error codes apply
        /// to each chunk sent by Write.
        /// </summary>
        override protected int WriteData(byte[] Data, out uint Written)
        {
            if (FConnection != null)
            {
                return FConnection.Write(Data, out Written);
            }

            Written = 0;
            return wclConnectionErrors.WCL_E_CONNECTION_CLOSED;
        }

        #endregion Protected methods

        #region Constructor, destructor

        /// <summary>
        /// Throws on a null connection. Assigning FProcessor replaces any processor the connection
        /// already had.
        /// </summary>
        public wclCustomClientDataProcessor(wclClientDataConnection Connection)
        {
            if (Connection == null)
            {
                throw new wclEInvalidArgument("The Connection parameter can not be nil.");
            }

            FConnection = Connection;
            FConnection.FProcessor = this;
        }

        #endregion Constructor, destructor

        #region Public properties

        /// <summary>
        /// Returns null after the processor has been disposed.
        /// </summary>
        public wclClientDataConnection Connection
        {
            get { return FConnection; }
        }

        #endregion Public properties
    }

    /// <summary>
    /// Server-side counterpart. While it is attached, MessageReceived on the connection calls
    /// ProcessData instead of raising OnData.
    /// </summary>
    public abstract class wclCustomServerClientDataProcessor : wclCustomDataProcessor
    {
        #region Private members

        private wclServerClientDataConnection FConnection;

        #endregion Private members

        #region Protected methods

        /// <summary>
        /// Detaching in both directions makes the connection route its data back to OnData, and
        /// makes later writes here return WCL_E_CONNECTION_CLOSED.
        /// </summary>
        override protected void Free()
        {
            FConnection.FProcessor = null;
            FConnection = null;
        }

        override protected int WriteData(byte[] Data, out uint Written)
        {
            if (FConnection != null)
            {
                // The connection's Write returns WCL_E_CONNECTION_NOT_ACTIVE once the client has
                // disconnected, and it never reaches HalWrite in that case.
                return FConnection.Write(Data, out Written);
            }

            Written = 0;
            return wclConnectionErrors.WCL_E_CONNECTION_CLOSED;
        }

        #endregion Protected methods

        #region Constructor, destructor

        /// <summary>
        /// Throws on a null connection. Assigning FProcessor replaces any processor the connection
        /// already had.
        /// </summary>
        public wclCustomServerClientDataProcessor(wclServerClientDataConnection Connection)
        {
            if (Connection == null)
            {
                throw new wclEInvalidArgument("The Connection parameter can not be nil.");
            }

            FConnection = Connection;
            FConnection.FProcessor = this;
        }

        #endregion Constructor, destructor

        #region Public properties

        /// <summary>
        /// Returns null once Free has detached the processor.
        /// </summary>
        public wclServerClientDataConnection Connection
        {
            get { return FConnection; }
        }

        #endregion Public properties
    }

    /// <summary>
    /// Root of the connection exception hierarchy. wclEClientConnection and wclEServerConnection
    /// branch from it, and the active-state and server-client exceptions derive from those
    /// branches. Each class only passes the message to its base.
    /// </summary>
    public class wclEConnection : wclException
    {
        public wclEConnection(string message) :
            base(message)
        {
        }
    }

    public class wclEClientConnection : wclEConnection
    {
        public wclEClientConnection(string message) :
            base(message)
        {
        }
    }

    public class wclEClientActive : wclEClientConnection
    {
        public wclEClientActive(string message) :
            base(message)
        {
        }
    }

    public class wclEServerConnection : wclEConnection
    {
        public wclEServerConnection(string message) :
            base(message)
        {
        }
    }

    public class wclEServerActive : wclEServerConnection
    {
        public wclEServerActive(string message) :
            base(message)
        {
        }
    }

    public class wclEServerClientConnection : wclEServerConnection
    {
        public wclEServerClientConnection(string message) :
            base(message)
        {
        }
    }
}
