/*
 * Adds a data path to the client connection. Derived classes call NotifyDataReceived with incoming
 * bytes, which posts a data message to the receiver. MessageReceived delivers that data only while
 * connected: to the attached processor, or to OnData handlers when none is set. The buffer-size
 * and write methods first check for the connected state, return WCL_E_CONNECTION_NOT_ACTIVE
 * otherwise, and then pass the call to abstract Hal methods of the transport.
 */
namespace wclCommunication
{
using System;
using wclCommon;

    public abstract class wclClientDataConnection : wclClientConnection
    {
        /// <summary>
        /// Internal so other types in the assembly can attach a processor; while it is non-null it
        /// takes every delivered buffer and OnData is not raised.
        /// </summary>
        internal wclCustomClientDataProcessor FProcessor;
        private wclConnectionDataEvent FOnData;

        /// <summary>
        /// Data must be non-null and non-empty, or the message constructor throws
        /// wclEInvalidArgument; the message keeps the same array reference.
        /// </summary>
        protected void NotifyDataReceived(byte[] Data)
        {
            wclConnectionDataMessage vMessage = new wclConnectionDataMessage(Data);
            Receiver.Post(vMessage, false);
            vMessage.Release();
        }
        
		protected override void MessageReceived(wclMessage Message)
        {
            byte[] Data;
            // Base handling runs first, so connect and disconnect messages have already updated
            // the state before the check below.
            base.MessageReceived(Message);
            if (Message.Category == wclMessage.WCL_MSG_CATEGORY_CONNECTION)
            {
                switch (Message.Id)
                {
            	    case wclConnectionMessage.WCL_MSG_ID_CONNECTION_DATA:
                        // Data still queued when the connection leaves the connected state is
                        // dropped here.
                        if (State == wclClientState.csConnected)
                        {

                            Data = ((wclConnectionDataMessage)Message).Data;
                            if (FProcessor != null)
                                FProcessor.ProcessData(Data);
                            else
                                DoData(Data);
                        }
                        break;
                }
            }
        }

        protected virtual void DoData(byte[] Data)
        {
            if (FOnData != null)
                FOnData(this, Data);
        }
		
        protected abstract int HalGetReadBufferSize(out uint Size);
        protected abstract int HalGetWriteBufferSize(out uint Size);
        
        protected abstract int HalSetReadBufferSize(uint Size);
	    protected abstract int HalSetWriteBufferSize(uint Size);
        
        protected abstract int HalWrite(byte[] Data, out uint Written);

        public wclClientDataConnection()
        {
            FProcessor = null;
            FOnData = null;
        }


        public int GetReadBufferSize(out uint Size)
        {
            // Size stays zero whenever the state check fails.
            Size = 0;
            if (State != wclClientState.csConnected)
                return wclConnectionErrors.WCL_E_CONNECTION_NOT_ACTIVE;
            return HalGetReadBufferSize(out Size);
        }

        public int GetWriteBufferSize(out uint Size)
        {
            Size = 0;
            if (State != wclClientState.csConnected)
			    return wclConnectionErrors.WCL_E_CONNECTION_NOT_ACTIVE;
            return HalGetWriteBufferSize(out Size);
        }

	    public int SetReadBufferSize(uint Size)
        {
            if (State != wclClientState.csConnected)
			    return wclConnectionErrors.WCL_E_CONNECTION_NOT_ACTIVE;
		    return HalSetReadBufferSize(Size);
        }

	    public int SetWriteBufferSize(uint Size)
        {
            if (State != wclClientState.csConnected)
                return wclConnectionErrors.WCL_E_CONNECTION_NOT_ACTIVE;
            return HalSetWriteBufferSize(Size);
        }

        /// <summary>
        /// Written stays 0 when a check fails; null or empty Data returns WCL_E_INVALID_ARGUMENT
        /// before HalWrite is called.
        /// </summary>
        public int Write(byte[] Data, out uint Written)
        {
            Written = 0;
            if (State != wclClientState.csConnected)
                return wclConnectionErrors.WCL_E_CONNECTION_NOT_ACTIVE;
            if (Data == null || Data.Length == 0)
                return wclErrors.WCL_E_INVALID_ARGUMENT;
            return HalWrite(Data, out Written);
        }

        public wclCustomClientDataProcessor Processor
        {
            get { return FProcessor; }
        }

        /// <summary>
        /// Same compare-and-retry pattern as the connect and disconnect events.
        /// </summary>
        public event wclConnectionDataEvent OnData
        {
            add
            {
                wclConnectionDataEvent OldHandler;
                wclConnectionDataEvent LocalHandler;
                do
                {
                    OldHandler = FOnData;
                    wclConnectionDataEvent NewHandler = (wclConnectionDataEvent)Delegate.Combine(OldHandler, value);
                    LocalHandler = System.Threading.Interlocked.CompareExchange(ref FOnData, NewHandler, OldHandler);
                }
                while (LocalHandler != OldHandler);
            }
            remove
            {
                wclConnectionDataEvent OldHandler;
                wclConnectionDataEvent LocalHandler;
                do
                {
                    OldHandler = FOnData;
                    wclConnectionDataEvent NewHandler = (wclConnectionDataEvent)Delegate.Remove(OldHandler, value);
                    LocalHandler = System.Threading.Interlocked.CompareExchange(ref FOnData, NewHandler, OldHandler);
                }
                while (LocalHandler != OldHandler);
            }
        }
    }
}
