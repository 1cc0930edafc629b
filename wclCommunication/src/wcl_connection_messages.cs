/*
 * Defines the messages that connections post to their receiver, each built with a
 * connection-category id. The data, connect and disconnect types each wrap one value that
 * MessageReceived reads back. The accept message carries an event handle, a shared result holder
 * and a parameter object. SetRes stores the result and then sets the event, and Free closes the
 * handle.
 */
namespace wclCommunication
{
using System;

    internal abstract class wclConnectionMessage : wclCommon.wclConnectionCategoryMessage
    {
        public wclConnectionMessage(byte Id) : base(Id) {}

        public const byte WCL_MSG_ID_CONNECTION_BASE = 0;
        public const byte WCL_MSG_ID_CONNECTION_DATA = 1;
        public const byte WCL_MSG_ID_CONNECTION_CLIENT_CONNECT = 2;
        public const byte WCL_MSG_ID_CONNECTION_CLIENT_DISCONNECT = 3;
        public const byte WCL_MSG_ID_CONNECTION_CLIENT_ACCEPT = 4;
    };

    internal class wclConnectionDataMessage : wclConnectionMessage
    {
        private byte[] FData;

        public wclConnectionDataMessage(byte[] Data) : base(WCL_MSG_ID_CONNECTION_DATA)
        {
            if (Data == null)
                throw new wclCommon.wclEInvalidArgument("The Data parameter can not be nil.");
            if (Data.Length == 0)
                throw new wclCommon.wclEInvalidArgument("The Size parameter can not be 0.");
            FData = Data;
        }

        public byte[] Data
        {
            get { return FData; }
        }
    };

    internal class wclClientConnectMessage : wclConnectionMessage
    {
        private int FError;

        public wclClientConnectMessage(int Error) : base(WCL_MSG_ID_CONNECTION_CLIENT_CONNECT)
        {
            FError = Error;
        }

        public int Error
        {
            get { return FError; }
        }
    };

    internal class wclClientDisconnectMessage : wclConnectionMessage
    {
        private int FReason;

        public wclClientDisconnectMessage(int Reason) : base(WCL_MSG_ID_CONNECTION_CLIENT_DISCONNECT)
        {
            FReason = Reason;
        }

        public int Reason
        {
            get { return FReason; }
        }
    };

    internal class wclClientConnectionAcceptMessage : wclConnectionMessage
    {
        /// <summary>
        /// Owned by the message once passed in: the constructor closes it when the result holder is
        /// null, and Free closes it.
        /// </summary>
        private IntPtr FEvent;
        private Object FParams;
        private ResultWrapper FRes;
        
        protected override void Free()
        {
            wclCommon.wclWinAPI.CloseHandle(FEvent);
            FEvent = IntPtr.Zero;
            FParams = null;
            FRes = null;
        }

	    public wclClientConnectionAcceptMessage(IntPtr Event, ResultWrapper Res, Object Params) : base(WCL_MSG_ID_CONNECTION_CLIENT_ACCEPT)
        {
            if (Event == IntPtr.Zero)
                throw new wclCommon.wclEInvalidArgument("Event object must be specified.");
            if (Res == null)
            {
                wclCommon.wclWinAPI.CloseHandle(Event);
                throw new wclCommon.wclEInvalidArgument("A pointer to a result must be valid.");
            }
            FRes = Res;
            FEvent = Event;
            FParams = Params;
        }

	    public void SetRes(int Res)
        {
            // Result is written before the event is set, so a thread that waits on the event and
            // then reads Result sees the stored value.
            FRes.Result = Res;
            wclCommon.wclWinAPI.SetEvent(FEvent);
        }

        public Object Params
        {
            get { return FParams; }
        }

        /// <summary>
        /// A reference type, so the message and the code waiting on the event share one Result
        /// field.
        /// </summary>
        public class ResultWrapper
        {
            public int Result;
        };
    };
}
