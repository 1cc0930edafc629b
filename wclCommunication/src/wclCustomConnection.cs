/*
 * Base for connections: it owns a message receiver whose OnMessage calls the virtual
 * MessageReceived, and it records the managed id of the thread that built the object, exposed as
 * ThreadId.
 */
namespace wclCommunication
{
using wclCommon;

    public abstract class wclCustomConnection
    {
        private wclMessageReceiver FReceiver;
        private int FThreadId;
		        protected virtual void MessageReceived(wclMessage Message)
        {
        }

        public wclCustomConnection()
        {
            FReceiver = new wclMessageReceiver();
            FReceiver.OnMessage += MessageReceived;
            FThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
        }

        public wclMessageReceiver Receiver
        {
            get { return FReceiver; }
        }

	    public int ThreadId
        {
            get { return FThreadId; }
        }
    }
}
