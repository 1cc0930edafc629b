/*
 * Exposes the base client's get and put completion hooks as public events, and adds a put that
 * requires a name and a stream.
 */
using System.IO;

using wclCommon;

namespace wclCommunication
{
    public abstract class wclObexFileClient : wclCustomObexClient
    {
        #region protected methods

        /// <summary>
        /// Called by the base client when a get ends, whether by success, error, abort or
        /// disconnect, with the stream the client has just let go of.
        /// </summary>
        protected override void DoGetComplete(int Error, string Description, Stream Stream)
        {
            if (OnGetComplete != null)
                OnGetComplete(this, Error, Description, Stream);
        }

        protected override void DoPutComplete(int Error, string Description, Stream Stream)
        {
            if (OnPutComplete != null)
                OnPutComplete(this, Error, Description, Stream);
        }

        #endregion

        #region constructor and destructor

        public wclObexFileClient(wclClientDataConnection Connection)
            : base(Connection)
        {
            // set the class info
            OnGetComplete = null;
            OnPutComplete = null;
        }

        #endregion

        #region public methods

        /// <summary>
        /// Rejects an empty name or a null stream before the base put, which still returns its own
        /// error when not connected or busy.
        /// </summary>
        public int Put(string Name, string Description, Stream Stream)
        {
            // check arguments
            if ((Name == "") || (Stream == null))
                return wclErrors.WCL_E_INVALID_ARGUMENT;

            // No MIME type and no application parameters are sent.
            return Put(Name, "", Description, Stream, null);
        }

        #endregion

        #region public events

        public event wclObexObjectOperationResultEvent OnGetComplete;
        public event wclObexObjectOperationResultEvent OnPutComplete;

        #endregion
    }
}
