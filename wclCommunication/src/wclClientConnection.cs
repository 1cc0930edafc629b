/*
 * Runs a client connection on a worker thread and reports back through the message receiver, so
 * that state changes and events happen in MessageReceived rather than on the worker. Connect opens
 * the receiver, creates two manual-reset events and starts the thread. The thread calls HalConnect
 * and posts the result. On success it waits until the connected event or the disconnect event is
 * set. MessageReceived accepts a good result, sets the connected event and so lets the thread
 * enter HalCommunicate. Disconnect, a failed result, or a message from NotifyClosed all end in
 * InternalDisconnect, which signals and joins the thread, closes both handles and raises the
 * matching event.
 */
namespace wclCommunication
{
using System;
using wclCommon;

    /// <summary>
    /// States are listed in lifecycle order: disconnected, preparing, connecting, connected,
    /// disconnecting, then back to disconnected.
    /// </summary>
    public enum wclClientState { csDisconnected, csPreparing, csConnecting, csConnected, csDisconnecting };

    /// <summary>
    /// Error reports whether the connection attempt succeeded.
    /// </summary>
    public delegate void wclClientConnectionConnectEvent(object Sender, int Error);
    /// <summary>
    /// Reason holds the code explaining why the connection closed.
    /// </summary>
    public delegate void wclClientConnectionDisconnectEvent(object Sender, int Reason);

    /// <summary>
    /// Derived classes supply HalConnect and HalDisconnect, and may override HalCommunicate; all
    /// three run on the worker thread, while DoConnect and DoDisconnect are called from
    /// MessageReceived or Disconnect, not from the worker.
    /// </summary>
    public abstract class wclClientConnection : wclCustomConnection
    {
        private wclClientState FState;
        /// <summary>
        /// Holds the timeout given to the last Connect call that reached thread creation, 10000
        /// before that; read back through the Timeout property.
        /// </summary>
        private uint FTimeout;
        /// <summary>
        /// Manual-reset event set by MessageReceived once a successful connect result is accepted;
        /// it releases the worker's wait into HalCommunicate.
        /// </summary>
        private IntPtr FConnectedEvent;
        /// <summary>
        /// Manual-reset event that InternalDisconnect sets to stop the worker; it is also passed to
        /// HalConnect and HalCommunicate, and the default HalCommunicate returns when it is set.
        /// </summary>
        private IntPtr FDisconnectEvent;
        private System.Threading.Thread FThread;
        private wclClientConnectionConnectEvent FOnConnect;
        private wclClientConnectionDisconnectEvent FOnDisconnect;
        // protected functions

        private void CommunicationThread()
        {
            // Runs on the worker thread; the result is posted rather than reported here so that
            // FState and OnConnect are handled in MessageReceived.
            int Res = HalConnect(FDisconnectEvent);
		    wclClientConnectMessage vMessage = new wclClientConnectMessage(Res);
            Receiver.Post(vMessage, false);
            vMessage.Release();

            if (Res == wclErrors.WCL_E_SUCCESS)
            {
                IntPtr[] WaitHandles = new IntPtr[2];
                WaitHandles[0] = FConnectedEvent;
                WaitHandles[1] = FDisconnectEvent;
                // Index 0 means MessageReceived accepted the connection; index 1 means
                // InternalDisconnect asked for shutdown, which skips HalCommunicate but still
                // reaches HalDisconnect.
                uint WRes = wclWinAPI.WaitForMultipleObjects(2, WaitHandles, false, wclWinAPI.INFINITE);
                // When both events are already set, WaitForMultipleObjects reports the lowest
                // index, so HalCommunicate can still run after shutdown began and must itself
                // return once the disconnect event is set, as the default does.
                if (WRes == wclWinAPI.WAIT_OBJECT_0)
                {
                    HalCommunicate(FDisconnectEvent);
                }
                // HalDisconnect runs only after a successful HalConnect; when HalConnect fails the
                // thread ends right after posting the error.
                HalDisconnect();
            }
        }

        /// <summary>
        /// Stops the worker, frees the handles, then raises an event chosen from the state before
        /// teardown. It joins the worker, so it must not run on the worker thread itself, and it
        /// returns only after the Hal methods have returned.
        /// </summary>
        protected void InternalDisconnect(int Reason)
        {
            wclClientState OldState = FState;
		    // Set before teardown so that Connect, which then returns WCL_E_CONNECTION_ACTIVE, and
		    // Disconnect, which then returns WCL_E_CONNECTION_NOT_ACTIVE, both reject re-entry.
		    FState = wclClientState.csDisconnecting;	
		    Receiver.Close();
            
            wclWinAPI.SetEvent(FDisconnectEvent);
            // Waits until HalCommunicate and HalDisconnect have returned, so the handles closed
            // below are no longer used by the worker.
            FThread.Join();
            FThread = null;
            wclWinAPI.CloseHandle(FDisconnectEvent);
            FDisconnectEvent = IntPtr.Zero;
            wclWinAPI.CloseHandle(FConnectedEvent);
            FConnectedEvent = IntPtr.Zero;

		    FState = wclClientState.csDisconnected;
            // Example: a user Disconnect while connecting passes WCL_E_SUCCESS, which OnConnect
            // receives as WCL_E_CONNECTION_TERMINATED_BY_USER; a failed connect result reaches
            // OnConnect unchanged; while connected, OnDisconnect gets the reason. From any other
            // state neither event is raised.
            switch (OldState)
            {
                case wclClientState.csConnecting:
                    if (Reason == wclErrors.WCL_E_SUCCESS)
                        DoConnect(wclConnectionErrors.WCL_E_CONNECTION_TERMINATED_BY_USER);
                    else
                        DoConnect(Reason);
                    break;
                case wclClientState.csConnected:
                    DoDisconnect(Reason);
                    break;
            }
        }

        /// <summary>
        /// For derived classes to report that the link closed; posting means InternalDisconnect,
        /// which joins the worker, runs where the receiver delivers messages instead of on the
        /// calling thread.
        /// </summary>
        protected void NotifyClosed(int Reason)
        {
            wclClientDisconnectMessage vMessage = new wclClientDisconnectMessage(Reason);
            Receiver.Post(vMessage, false);
            vMessage.Release();
        }

        protected override void MessageReceived(wclMessage Message)
        {
            base.MessageReceived(Message);
            if (Message.Category == wclMessage.WCL_MSG_CATEGORY_CONNECTION)
            {
                switch (Message.Id)
                {
                    case wclConnectionMessage.WCL_MSG_ID_CONNECTION_CLIENT_CONNECT:
                        // A result arriving in any other state, for example after Disconnect
                        // already moved past connecting, is ignored.
                        if (FState == wclClientState.csConnecting)
                        {
						    int Res = ((wclClientConnectMessage)Message).Error;
                            if (Res == wclErrors.WCL_E_SUCCESS)
                            {
                                FState = wclClientState.csConnected;
                                // State is set first so OnConnect handlers already see
                                // csConnected; setting the event releases the worker into
                                // HalCommunicate.
                                wclWinAPI.SetEvent(FConnectedEvent);
                                DoConnect(Res);
                            }
                            else
                            {
                                // A failed connect still needs InternalDisconnect to join the
                                // worker and close the events; because the state is still
                                // connecting, Res is reported through OnConnect.
                                InternalDisconnect(Res);
                            }
                        }
                        break;
            		case wclConnectionMessage.WCL_MSG_ID_CONNECTION_CLIENT_DISCONNECT:
                        // The reason from NotifyClosed goes to OnDisconnect when connected, or to
                        // OnConnect when the connection is still connecting.
                        InternalDisconnect(((wclClientDisconnectMessage)Message).Reason);
                        break;
                }
            }
        }
        
        protected virtual void DoConnect(int Error)
        {
            if (FOnConnect != null)
                FOnConnect(this, Error);
        }

        protected virtual void DoDisconnect(int Reason)
        {
            if (FOnDisconnect != null)
                FOnDisconnect(this, Reason);
        }

        protected abstract int HalConnect(IntPtr Event);

        protected abstract int HalDisconnect();
		
        /// <summary>
        /// The default only blocks until the disconnect event is set; an override must also return
        /// once it is set, or the join in InternalDisconnect never completes.
        /// </summary>
        protected virtual int HalCommunicate(IntPtr Event)
        {
            wclWinAPI.WaitForSingleObject(Event, wclWinAPI.INFINITE);
            return wclErrors.WCL_E_SUCCESS;
        }

        // public functions

        public wclClientConnection()
        {
            FState = wclClientState.csDisconnected;
            FTimeout = 10000;
            FConnectedEvent = IntPtr.Zero;
		    FDisconnectEvent = IntPtr.Zero;
            FThread = null;
            FOnConnect = null;
            FOnDisconnect = null;
        }

        ~wclClientConnection()
        {
            // Disconnect does nothing unless the state is connecting or connected.
            Disconnect();
        }

        /// <summary>
        /// Returns as soon as the worker is started; the outcome arrives later through OnConnect. A
        /// zero timeout gives WCL_E_INVALID_ARGUMENT, and any state but disconnected gives
        /// WCL_E_CONNECTION_ACTIVE.
        /// </summary>
        public int Connect(uint Timeout = 10000)
        {
            if (Timeout == 0)
                return wclErrors.WCL_E_INVALID_ARGUMENT;
            if (FState != wclClientState.csDisconnected)
                return wclConnectionErrors.WCL_E_CONNECTION_ACTIVE;

            // Preparing blocks a second Connect during setup; each failure below undoes the steps
            // that succeeded, in reverse order, and the state returns to disconnected.
            FState = wclClientState.csPreparing;
            int Res = Receiver.Open();
		    if (Res == wclErrors.WCL_E_SUCCESS)
		    {
                // Manual reset (true) and initially unsignalled (false), so once set it stays set
                // for every wait on it.
                FDisconnectEvent = wclWinAPI.CreateEvent(IntPtr.Zero, true, false, null);
                if (FDisconnectEvent == IntPtr.Zero)
                {
                    Res = wclConnectionErrors.WCL_E_CONNECTION_UNABLE_CREATE_TERMINATE_EVENT;
                }
                else
                {
                    FConnectedEvent = wclWinAPI.CreateEvent(IntPtr.Zero, true, false, null);
                    if (FConnectedEvent == IntPtr.Zero)
                    {
                        Res = wclConnectionErrors.WCL_E_CONNECTION_UNABLE_CREATE_CONNECTION_COMPLETE_EVENT;
                    }
                    else
                    {
						FTimeout = Timeout;
                        try
                        {
                            FThread = new System.Threading.Thread(CommunicationThread);
                        }
                        catch (Exception)
                        {
                            Res = wclConnectionErrors.WCL_E_CONNECTION_UNABLE_START_COMMUNICATION;
                        }

                        if (Res == wclErrors.WCL_E_SUCCESS)
                        {
						    // Connecting is set before Start so a connect result posted by the
						    // worker is never seen while the state is still preparing.
						    FState = wclClientState.csConnecting;
                            FThread.Start();
                        }

                        if (Res != wclErrors.WCL_E_SUCCESS)
                        {
                            wclWinAPI.CloseHandle(FConnectedEvent);
                            FConnectedEvent = IntPtr.Zero;
                        }
                    }
                    if (Res != wclErrors.WCL_E_SUCCESS)
                    {
                        wclWinAPI.CloseHandle(FDisconnectEvent);
                        FDisconnectEvent = IntPtr.Zero;
                    }
                }

                if (Res != wclErrors.WCL_E_SUCCESS)
                    Receiver.Close();
		    }

		    if (Res != wclErrors.WCL_E_SUCCESS)
			    FState = wclClientState.csDisconnected;
		    return Res;
	    }

	    public int Disconnect()
        {
            // Teardown and any OnConnect or OnDisconnect call happen inside this call, before
            // WCL_E_SUCCESS is returned.
            if (FState != wclClientState.csConnecting && FState != wclClientState.csConnected)
                return wclConnectionErrors.WCL_E_CONNECTION_NOT_ACTIVE;
            
            InternalDisconnect(wclErrors.WCL_E_SUCCESS);
            return wclErrors.WCL_E_SUCCESS;
        }

        public wclClientState State
        {
            get { return FState; }
        }

        public uint Timeout
        {
            get { return FTimeout; }
        }

        public event wclClientConnectionConnectEvent OnConnect
        {
            // Lock-free add: combines from a snapshot and retries if another thread changed
            // FOnConnect between the read and CompareExchange.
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
            // Same retry loop, removing the handler instead.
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

        public event wclClientConnectionDisconnectEvent OnDisconnect
        {
            // Same compare-and-retry pattern as OnConnect.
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
