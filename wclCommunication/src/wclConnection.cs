/*
 * Declares the callback type that hands a connection's received bytes to listeners, and the first
 * block of connection error codes. Those codes sit in a partial static class that the OBEX error
 * codes also extend, so both sets share one type name.
 */
using wclCommon;

namespace wclCommunication
{
    public delegate void wclConnectionDataEvent(object Sender, byte[] Data);

    public static partial class wclConnectionErrors
    {
        /// <summary>
        /// Every code below is this base plus a fixed offset. For example,
        /// WCL_E_CONNECTION_UNABLE_FIND_CLIENT_CLASS is 0x00030000 + 11 = 0x0003000B, which stays
        /// well below the OBEX base of 0x00031000.
        /// </summary>
        public const int WCL_E_CONNECTION_BASE = 0x00030000;

        public const int WCL_E_CONNECTION_ACTIVE = WCL_E_CONNECTION_BASE + 0;
        public const int WCL_E_CONNECTION_NOT_ACTIVE = WCL_E_CONNECTION_BASE + 1;
        public const int WCL_E_CONNECTION_UNABLE_CREATE_TERMINATE_EVENT = WCL_E_CONNECTION_BASE + 2;
        public const int WCL_E_CONNECTION_UNABLE_CREATE_CONNECTION_COMPLETE_EVENT = WCL_E_CONNECTION_BASE + 3;
        public const int WCL_E_CONNECTION_UNABLE_START_COMMUNICATION = WCL_E_CONNECTION_BASE + 4;
        public const int WCL_E_CONNECTION_TERMINATED = WCL_E_CONNECTION_BASE + 5;
        public const int WCL_E_CONNECTION_TERMINATED_BY_USER = WCL_E_CONNECTION_BASE + 6;
        public const int WCL_E_CONNECTION_UNABLE_CREATE_INIT_EVENT = WCL_E_CONNECTION_BASE + 7;
        public const int WCL_E_CONNECTION_CLOSED = WCL_E_CONNECTION_BASE + 8;
        public const int WCL_E_CONNECTION_UNEXPECTED = WCL_E_CONNECTION_BASE + 9;
        public const int WCL_E_CONNECTION_UNABLE_CREATE_OR_INIT_CLIENT = WCL_E_CONNECTION_BASE + 10;
        public const int WCL_E_CONNECTION_UNABLE_FIND_CLIENT_CLASS = WCL_E_CONNECTION_BASE + 11;
    }
}
