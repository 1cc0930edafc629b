/*
 * Runs one accepted client on a worker thread. Accept opens the Receiver, creates a manual-reset
 * disconnect event and a one-shot init event, then starts CommunicationThread and blocks until
 * HalAccept has reported its result. On success the thread stays in HalCommunicate until the
 * disconnect event is set, then calls HalDisconnect. Teardown always goes through
 * InternalDisconnect, reached from Disconnect, the finalizer, or a disconnect message that
 * NotifyClosed posts and MessageReceived handles. Subclasses supply HalAccept and HalDisconnect
 * and may replace HalCommunicate.
 */
namespace wclCommunication
{
using System;
using wclCommon;
        
    /// <summary>
    /// Connection for one client accepted by a server; HalAccept runs on its own thread, but Accept
    /// waits for it to finish.
    /// </summary>
    public abstract class wclServerClientConnection : wclCustomConnection
    {
	    /// <summary>
	    /// True before a successful Accept and after teardown; Disconnect, InternalDisconnect and
	    /// the Disconnected property read it.
	    /// </summary>
	    private bool FDisconnected;
        private wclServerConnection FServer;
        private Object FParams;
        /// <summary>
        /// Created manual-reset and unsignalled in Accept; passed to HalCommunicate, and
        /// InternalDisconnect sets it to make the thread leave that call.
        /// </summary>
        private IntPtr FDisconnectEvent;
        private System.Threading.Thread FThread;
        private IntPtr FThreadInitDoneEvent;
        /// <summary>
        /// Written by the thread before it sets FThreadInitDoneEvent; Accept reads it only after
        /// its wait on that event returns.
        /// </summary>
        private int FThreadInitResult;
        private wclClientConnectionConnectEvent FOnConnect;
        private wclClientConnectionDisconnectEvent FOnDisconnect;    

        // private functions

        private void CommunicationThread()
        {
            // The result is stored before the event is set so Accept reads the final value after
            // its wait.
            FThreadInitResult = HalAccept();
            wclWinAPI.SetEvent(FThreadInitDoneEvent);

            if (FThreadInitResult == wclErrors.WCL_E_SUCCESS)
            {
                // The default HalCommunicate returns only once FDisconnectEvent is set, so an
                // override must also return then, or the Join in InternalDisconnect keeps waiting.
                HalCommunicate(FDisconnectEvent);
                // HalDisconnect runs on this thread and only after a successful HalAccept; a
                // failed accept ends the thread without it.
                HalDisconnect();
            }
        }
        
        private void InternalDisconnect(int Reason)
        {
            // FDisconnected guards against running the teardown twice, such as a posted close
            // following an explicit Disconnect.
            if (!FDisconnected)
            {
                FDisconnected = true;
                
                // The receiver is closed before the join so that close messages posted by the
                // thread during teardown are not handled.
                Receiver.Close();
                
                wclWinAPI.SetEvent(FDisconnectEvent);
                // Blocks the caller until the thread has left HalCommunicate and HalDisconnect, so
                // the event handle is closed only after the thread has stopped using it.
                FThread.Join();
                FThread = null;
                wclWinAPI.CloseHandle(FDisconnectEvent);
                FDisconnectEvent = IntPtr.Zero;
                // The client removes itself from the server's list; a client that is not in it is
                // skipped.
                int Index = FServer.FClients.IndexOf(this);
			    if (Index > -1)
			        FServer.FClients.RemoveAt(Index);
			    // OnDisconnect is raised last, after the thread has ended and the client has left
			    // the server's list.
			    DoDisconnect(Reason);
		    }
        }
        /// <summary>
        /// Lets subclass code request teardown with a reason; the message reaches MessageReceived
        /// through the Receiver, which then calls InternalDisconnect.
        /// </summary>
        protected void NotifyClosed(int Reason)
        {
        	wclClientDisconnectMessage vMessage = new wclClientDisconnectMessage(Reason);
            Receiver.Post(vMessage, false);
            vMessage.Release();
        }

        /// <summary>
        /// The base class handles the message first; of the connection messages, only the
        /// client-disconnect id triggers teardown here.
        /// </summary>
        protected override void MessageReceived(wclMessage Message)
        {
            base.MessageReceived(Message);
            if (Message.Category == wclMessage.WCL_MSG_CATEGORY_CONNECTION)
            {
                switch (Message.Id)
                {
            		case wclConnectionMessage.WCL_MSG_ID_CONNECTION_CLIENT_DISCONNECT:
                        InternalDisconnect(((wclClientDisconnectMessage)Message).Reason);
                        break;
                }
            }
        }

        /// <summary>
        /// Called from Accept on the thread that called it, once HalAccept has succeeded; handlers
        /// run synchronously.
        /// </summary>
        protected virtual void DoConnect(int Error)
        {
            if (FOnConnect != null)
                FOnConnect(this, Error);
        }

        /// <summary>
        /// Runs on whichever thread ran InternalDisconnect, which for a posted close is the thread
        /// that handles Receiver messages.
        /// </summary>
        protected virtual void DoDisconnect(int Reason)
        {
            if (FOnDisconnect != null)
                FOnDisconnect(this, Reason);
        }

        /// <summary>
        /// Returns only after HalAccept has finished on the new thread; OnConnect is raised only on
        /// success, and failure leaves the object disconnected with all handles closed.
        /// </summary>
        internal virtual int Accept(wclServerConnection Server, Object Params)
        {
            // A null server is rejected before any field changes, so a connection that is already
            // running is left as it was.
            if (Server == null)
                return wclErrors.WCL_E_INVALID_ARGUMENT;

            // Cleared up front; the check at the end sets it back to true on every failure path.
            FDisconnected = false;
            FServer = Server;
            FParams = Params;

            int Res = Receiver.Open();
		    if (Res == wclErrors.WCL_E_SUCCESS)
            {
                FDisconnectEvent = wclWinAPI.CreateEvent(IntPtr.Zero, true, false, null);
                if (FDisconnectEvent == IntPtr.Zero)
                {
                    Res = wclConnectionErrors.WCL_E_CONNECTION_UNABLE_CREATE_TERMINATE_EVENT;
                }
                else
                {
                    // Reset so that a result from an earlier Accept is not read.
                    FThreadInitResult = wclErrors.WCL_E_SUCCESS;
                    FThreadInitDoneEvent = wclWinAPI.CreateEvent(IntPtr.Zero, true, false, null);
                    if (FThreadInitDoneEvent == IntPtr.Zero)
                    {
                        Res = wclConnectionErrors.WCL_E_CONNECTION_UNABLE_CREATE_INIT_EVENT;
                    }
                    else
                    {
                        try
                        {
                            // Only the Thread constructor is guarded; a failure leaves Res set, so
                            // Start and the wait are skipped.
                            FThread = new System.Threading.Thread(CommunicationThread);
                        }
                        catch (Exception)
                        {
                            Res = wclConnectionErrors.WCL_E_CONNECTION_UNABLE_START_COMMUNICATION;
                        }

                        if (Res == wclErrors.WCL_E_SUCCESS)
                        {
                            FThread.Start();
                            // The wait is unbounded: it relies on HalAccept returning.
                            wclWinAPI.WaitForSingleObject(FThreadInitDoneEvent, wclWinAPI.INFINITE);
                            if (FThreadInitResult == wclErrors.WCL_E_SUCCESS)
                                DoConnect(wclErrors.WCL_E_SUCCESS);
                            // Whatever HalAccept returned becomes the result of Accept; after a
                            // failure the thread skips HalCommunicate and ends.
                            Res = FThreadInitResult;
                        }
                        // The init event is needed only for this handshake and is closed on every
                        // path.
                        wclWinAPI.CloseHandle(FThreadInitDoneEvent);
                        FThreadInitDoneEvent = IntPtr.Zero;
                    }
                    // On failure no running thread will use the disconnect event, so it is closed
                    // here.
                    if (Res != wclErrors.WCL_E_SUCCESS)
                    {
                        wclWinAPI.CloseHandle(FDisconnectEvent);
                        FDisconnectEvent = IntPtr.Zero;
                    }
                }
                // Covers every failure that happened after Receiver.Open succeeded.
                if (Res != wclErrors.WCL_E_SUCCESS)
                    Receiver.Close();
            }

            if (Res != wclErrors.WCL_E_SUCCESS)
                FDisconnected = true;
            return Res;
        }
	    
        /// <summary>
        /// Runs on the communication thread, where it can read Params; WCL_E_SUCCESS lets
        /// communication start, and any other value is returned by Accept.
        /// </summary>
        protected abstract int HalAccept();
        protected abstract int HalDisconnect();
        /// <summary>
        /// The default implementation only waits for the disconnect event; CommunicationThread
        /// ignores the return value.
        /// </summary>
        protected virtual int HalCommunicate(IntPtr Event)
        {
            wclWinAPI.WaitForSingleObject(Event, wclWinAPI.INFINITE);
            return wclErrors.WCL_E_SUCCESS;
        }

        /// <summary>
        /// Lets subclasses see whether teardown has already run or Accept has not yet succeeded.
        /// </summary>
        protected bool Disconnected
		{
            get { return FDisconnected; }
        }
        protected Object Params
		{
            get { return FParams; }
        }
        
        // public functions

        public wclServerClientConnection() {
            FParams = null;
            FServer = null;
            
            // Starts disconnected so Disconnect does nothing until Accept succeeds.
            FDisconnected = true;
            FDisconnectEvent = IntPtr.Zero;
            FThread = null;
            FThreadInitDoneEvent = IntPtr.Zero;
            FThreadInitResult = wclErrors.WCL_E_SUCCESS;

            FOnConnect = null;
            FOnDisconnect = null;
        }

        /// <summary>
        /// If the connection is not running, Disconnect returns WCL_E_CONNECTION_CLOSED and nothing
        /// is torn down.
        /// </summary>
        ~wclServerClientConnection() {
            Disconnect();
            FParams = null;
        }

	    /// <summary>
	    /// Returns a separate error code when already disconnected rather than tearing down again.
	    /// </summary>
	    public int Disconnect()
        {
            if (FDisconnected)
                return wclConnectionErrors.WCL_E_CONNECTION_CLOSED;

            InternalDisconnect(wclErrors.WCL_E_SUCCESS);
            return wclErrors.WCL_E_SUCCESS;
        }		

	    public wclServerConnection Server
        {
            get { return FServer; }
        }

        /// <summary>
        /// Adds a handler without a lock: it combines with a snapshot and installs the result only
        /// if FOnConnect still equals that snapshot, retrying when another thread changed it in
        /// between.
        /// </summary>
        public event wclClientConnectionConnectEvent OnConnect
        {
            add
            {
                wclClientConnectionConnectEvent OldHandler;
                wclClientConnectionConnectEvent LocalHandler;
                do
                {
                    OldHandler = FOnConnect;
                    wclClientConnectionConnectEvent NewHandler = (wclClientConnectionConnectEvent)Delegate.Combine(OldHandler, value);
                    LocalHandler = System.Threading.Interlocked.CompareExchange(ref FOnConnect, NewHandler, OldHandler);
                }
                while (LocalHandler != OldHandler);

            }
            // Uses the same compare-and-retry loop with Delegate.Remove; removing a handler that
            // is not attached leaves the list unchanged.
            remove
            {
                wclClientConnectionConnectEvent OldHandler;
                wclClientConnectionConnectEvent LocalHandler;
                do
                {
                    OldHandler = FOnConnect;
                    wclClientConnectionConnectEvent NewHandler = (wclClientConnectionConnectEvent)Delegate.Remove(OldHandler, value);
                    LocalHandler = System.Threading.Interlocked.CompareExchange(ref FOnConnect, NewHandler, OldHandler);
                }
                while (LocalHandler != OldHandler);
            }
        }

        /// <summary>
        /// Uses the same lock-free pattern as OnConnect; these handlers are invoked from
        /// DoDisconnect.
        /// </summary>
        public event wclClientConnectionDisconnectEvent OnDisconnect
        {
            add
            {
                wclClientConnectionDisconnectEvent OldHandler;
                wclClientConnectionDisconnectEvent LocalHandler;
                do
                {
                    OldHandler = FOnDisconnect;
                    wclClientConnectionDisconnectEvent NewHandler = (wclClientConnectionDisconnectEvent)Delegate.Combine(OldHandler, value);
                    LocalHandler = System.Threading.Interlocked.CompareExchange(ref FOnDisconnect, NewHandler, OldHandler);
                }
                while (LocalHandler != OldHandler);
            }
            remove
            {
                wclClientConnectionDisconnectEvent OldHandler;
                wclClientConnectionDisconnectEvent LocalHandler;
                do
                {
                    OldHandler = FOnDisconnect;
                    wclClientConnectionDisconnectEvent NewHandler = (wclClientConnectionDisconnectEvent)Delegate.Remove(OldHandler, value);
                    LocalHandler = System.Threading.Interlocked.CompareExchange(ref FOnDisconnect, NewHandler, OldHandler);
                }
                while (LocalHandler != OldHandler);
            }
        }
    }
}
