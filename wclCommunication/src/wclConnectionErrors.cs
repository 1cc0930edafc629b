/*
 * Extends the shared error-code class with the OBEX range, each code written as an offset from one
 * base constant. Offsets 0 through 39 carry the names of OBEX response statuses. Offsets from 40
 * onward name other conditions, such as disconnects, user cancellation and setup failures. Because
 * the class is partial, these constants appear beside the connection codes under the same type
 * name.
 */
namespace wclCommunication
{
    public static partial class wclConnectionErrors
    {
        /// <summary>
        /// This base sits 0x1000 above the connection base, which leaves room for 4096 connection
        /// codes before the two ranges would collide. The last code here,
        /// WCL_E_OBEX_XML_NOT_AVAILABLE, is 0x00031000 + 51 = 0x00031033.
        /// </summary>
        public const int WCL_E_OBEX_BASE = 0x00031000;

        /// <summary>
        /// Values are assigned by position, not taken from the protocol's own response bytes.
        /// Inserting a constant in the middle would therefore change the value of every code after
        /// it.
        /// </summary>
        public const int WCL_E_OBEX_NOT_CONNECTED = WCL_E_OBEX_BASE + 0;
        public const int WCL_E_OBEX_CONNECTED = WCL_E_OBEX_BASE + 1;
        public const int WCL_E_OBEX_OPERATION_IN_PROGRESS = WCL_E_OBEX_BASE + 2;
        /// <summary>
        /// Names such as CONTINUE, CREATED and ACCEPTED carry the same prefix as the failures, so
        /// the prefix alone does not tell success statuses apart from errors in this range.
        /// </summary>
        public const int WCL_E_OBEX_CONTINUE = WCL_E_OBEX_BASE + 3;
        public const int WCL_E_OBEX_CREATED = WCL_E_OBEX_BASE + 4;
        public const int WCL_E_OBEX_ACCEPTED = WCL_E_OBEX_BASE + 5;
        public const int WCL_E_OBEX_NON_AUTHORITATIVE = WCL_E_OBEX_BASE + 6;
        public const int WCL_E_OBEX_NO_CONTENT = WCL_E_OBEX_BASE + 7;
        public const int WCL_E_OBEX_RESET_CONTENT = WCL_E_OBEX_BASE + 8;
        public const int WCL_E_OBEX_PARTIAL_CONTENT = WCL_E_OBEX_BASE + 9;
        public const int WCL_E_OBEX_MULTIPLE_CHOICES = WCL_E_OBEX_BASE + 10;
        public const int WCL_E_OBEX_MOVED_PERMANENTLY = WCL_E_OBEX_BASE + 11;
        public const int WCL_E_OBEX_MOVED_TEMPORARY = WCL_E_OBEX_BASE + 12;
        public const int WCL_E_OBEX_SEE_OTHER = WCL_E_OBEX_BASE + 13;
        public const int WCL_E_OBEX_NOT_MODIFIED = WCL_E_OBEX_BASE + 14;
        public const int WCL_E_OBEX_USE_PROXY = WCL_E_OBEX_BASE + 15;
        public const int WCL_E_OBEX_BAD_REQUEST = WCL_E_OBEX_BASE + 16;
        public const int WCL_E_OBEX_UNAUTHORIZED = WCL_E_OBEX_BASE + 17;
        public const int WCL_E_OBEX_PAYMENT_REQUIRED = WCL_E_OBEX_BASE + 18;
        public const int WCL_E_OBEX_FORBIDDEN = WCL_E_OBEX_BASE + 19;
        public const int WCL_E_OBEX_NOT_FOUND = WCL_E_OBEX_BASE + 20;
        public const int WCL_E_OBEX_METHOD_NOT_ALLOWED = WCL_E_OBEX_BASE + 21;
        public const int WCL_E_OBEX_NOT_ACCEPTABLE = WCL_E_OBEX_BASE + 22;
        public const int WCL_E_OBEX_PROXY_AUTH_REQUIRED = WCL_E_OBEX_BASE + 23;
        public const int WCL_E_OBEX_REQUEST_TIMEOUT = WCL_E_OBEX_BASE + 24;
        public const int WCL_E_OBEX_CONFLICT = WCL_E_OBEX_BASE + 25;
        public const int WCL_E_OBEX_GONE = WCL_E_OBEX_BASE + 26;
        public const int WCL_E_OBEX_LENGTH_REQUIRED = WCL_E_OBEX_BASE + 27;
        public const int WCL_E_OBEX_PRECONDITION_FAILED = WCL_E_OBEX_BASE + 28;
        public const int WCL_E_OBEX_REQUEST_TOO_LARGE = WCL_E_OBEX_BASE + 29;
        public const int WCL_E_OBEX_URL_TOO_LARGE = WCL_E_OBEX_BASE + 30;
        public const int WCL_E_OBEX_UNSUPPORTED_MEDIA_TYPE = WCL_E_OBEX_BASE + 31;
        public const int WCL_E_OBEX_INTERNAL = WCL_E_OBEX_BASE + 32;
        public const int WCL_E_OBEX_NOT_IMPLEMENTED = WCL_E_OBEX_BASE + 33;
        public const int WCL_E_OBEX_BAD_GATEWAY = WCL_E_OBEX_BASE + 34;
        public const int WCL_E_OBEX_SERVICE_UNAVAILABLE = WCL_E_OBEX_BASE + 35;
        public const int WCL_E_OBEX_GATEWAY_TIMEOUT = WCL_E_OBEX_BASE + 36;
        public const int WCL_E_OBEX_HTTP_VERSION_NOT_SUPPORTED = WCL_E_OBEX_BASE + 37;
        public const int WCL_E_OBEX_DATABASE_FULL = WCL_E_OBEX_BASE + 38;
        public const int WCL_E_OBEX_DATABASE_LOCKED = WCL_E_OBEX_BASE + 39;

        /// <summary>
        /// A second group begins at offset 40, directly after the last response-status name at 39,
        /// and holds names that are not response statuses. Its first code is 0x00031000 + 40 =
        /// 0x00031028.
        /// </summary>
        public const int WCL_E_OBEX_OPERATION_TERMINATED_BY_DISCONNECT = WCL_E_OBEX_BASE + 40;
        public const int WCL_E_OBEX_OPERATION_TERMINATED_BY_USER = WCL_E_OBEX_BASE + 41;
        public const int WCL_E_OBEX_INVALID_OPERATION_SEQUENCE = WCL_E_OBEX_BASE + 42;
        public const int WCL_E_OBEX_DISCONNECTED = WCL_E_OBEX_BASE + 43;
        public const int WCL_E_OBEX_UNEXPECTED = WCL_E_OBEX_BASE + 44;
        public const int WCL_E_OBEX_CREATE_CONNECTION_ID_MUTEX_FAILED = WCL_E_OBEX_BASE + 45;
        public const int WCL_E_OBEX_MAX_CONNECTION_ID = WCL_E_OBEX_BASE + 46;
        public const int WCL_E_OBEX_INVALID_STATE = WCL_E_OBEX_BASE + 47;
        public const int WCL_E_OBEX_INVALID_DIR_LIST = WCL_E_OBEX_BASE + 48;
        public const int WCL_E_OBEX_INVALID_DIR_FORMAT = WCL_E_OBEX_BASE + 49;
        public const int WCL_E_OBEX_COM_INIT_FAILED = WCL_E_OBEX_BASE + 50;
        public const int WCL_E_OBEX_XML_NOT_AVAILABLE = WCL_E_OBEX_BASE + 51;
    }
}
