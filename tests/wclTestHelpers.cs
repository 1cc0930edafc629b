using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using wclCommon;
using Xunit;

// The broadcaster and the synchronisation kind are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace wclTests
{
    internal static class wclTestHelpers
    {
        /// <summary>
        /// Runs Body on a thread of its own, which owns the receivers and windows it opens. Event
        /// handlers only record what they get: they run behind a native window procedure, where an
        /// exception would end the process.
        /// </summary>
        public static void OnOwnThread(Action Body)
        {
            Exception Error = null;
            Thread Thread = new Thread(() =>
            {
                try
                {
                    Body();
                }
                catch (Exception E)
                {
                    Error = E;
                }
            });
            Thread.Start();
            Assert.True(Thread.Join(60000), "the test's thread did not end");
            if (Error != null)
                ExceptionDispatchInfo.Capture(Error).Throw();
        }

        /// <summary>
        /// Pumps the calling thread's messages, as a Windows program does, until Done or Timeout.
        /// </summary>
        public static bool Pump(Func<bool> Done, int Timeout = 5000)
        {
            IntPtr Wnd = wclUser32.wclCreateWindow("Pump");
            DateTime End = DateTime.UtcNow.AddMilliseconds(Timeout);
            // wakes GetMessage so the deadline is checked
            using (Timer Tick = new Timer(_ => wclUser32.PostMessage(Wnd, wclUser32.WM_NULL, IntPtr.Zero, IntPtr.Zero), null, 20, 20))
            {
                wclUser32.MSG Msg;
                while (!Done() && DateTime.UtcNow < End && wclUser32.GetMessage(out Msg, IntPtr.Zero, 0, 0))
                {
                    wclUser32.TranslateMessage(ref Msg);
                    wclUser32.DispatchMessage(ref Msg);
                }
            }
            wclUser32.wclDestroyWindow(Wnd);
            return Done();
        }
    }
}
