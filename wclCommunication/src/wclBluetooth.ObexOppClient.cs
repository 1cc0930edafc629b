/*
 * Push client that connects with no target or who header and a fixed description, and gets objects
 * by type.
 */
using System;
using System.IO;

namespace wclCommunication
{
    public class wclObexOppClient : wclObexFileClient
    {
        #region constructor and destructor

        public wclObexOppClient(wclClientDataConnection Connection)
            : base(Connection)
        {
            
        }

        #endregion

        #region public methods

        public int Connect()
        {
            return Connect(Guid.Empty, Guid.Empty, "WCL OBEX CLIENT");
        }

        public int Get(string aType, Stream Stream)
        {
            // An empty name adds no name header length, so the request is sized only for the type.
            return Get("", aType, Stream);
        }
        #endregion
    }
}
