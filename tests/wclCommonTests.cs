using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using wclCommon;
using Xunit;
using static wclTests.wclTestHelpers;

namespace wclTests
{
    public class wclMessagingTests
    {
        /// <summary>
        /// Every message in these tests uses the user category, so the receivers get them as plain
        /// messages and not as hardware or power notifications.
        /// </summary>
        private const byte USER = wclMessage.WCL_MSG_CATEGORY_USER;

        [Theory]
        [InlineData(wclMessageSynchronizationKind.skMessages)]
        [InlineData(wclMessageSynchronizationKind.skThread)]
        [InlineData(wclMessageSynchronizationKind.skApc)]
        public void ReceiverDeliversEachPostedMessageOnceOnTheOwnersSide(wclMessageSynchronizationKind Kind)
        {
            // The method is broadcaster-wide and is set before any receiver opens; the broadcaster
            // test below shows it is refused while receivers are open.
            Assert.Equal(0, wclMessageBroadcaster.SetSyncMethod(Kind));
            try
            {
                OnOwnThread(() =>
                {
                    wclMessageReceiver Receiver = new wclMessageReceiver();
                    List<byte> Ids = new List<byte>();
                    List<int> Threads = new List<int>();
                    Receiver.OnMessage += (Message) =>
                    {
                        Ids.Add(Message.Id);
                        Threads.Add(Thread.CurrentThread.ManagedThreadId);
                    };
                    Assert.Equal(0, Receiver.Open());

                    // Posting from a separate thread checks that delivery crosses to the side the
                    // synchronization kind picks, and is not simply run inline by Post.
                    Thread Poster = new Thread(() =>
                    {
                        for (byte Id = 1; Id <= 3; Id++)
                        {
                            wclMessage Message = new wclMessage(Id, USER);
                            Receiver.Post(Message);
                            Message.Release();
                        }
                    });
                    Poster.Start();
                    Assert.True(Poster.Join(5000));

                    // Each kind needs its own way of letting delivery happen: skMessages needs the
                    // owner's message loop pumped, skApc needs the owner in an alertable wait, and
                    // skThread delivers on its own thread while this one only waits.
                    DateTime End = DateTime.UtcNow.AddSeconds(5);
                    if (Kind == wclMessageSynchronizationKind.skMessages)
                        Pump(() => false, 300);
                    else
                    {
                        while (DateTime.UtcNow < End && Ids.Count < 3)
                            wclHelpers.SleepEx(50);
                        // Waiting on after the count reaches three, with a final alertable
                        // SleepEx(0), gives any duplicate delivery a chance to show up in Ids
                        // before they are compared.
                        Thread.Sleep(200);
                        wclHelpers.SleepEx(0);
                    }
                    Assert.Equal(0, Receiver.Close());

                    Assert.Equal(new byte[] { 1, 2, 3 }, Ids);
                    // With skThread the handler must run off the owner's thread; with the other
                    // two kinds it must run on it.
                    foreach (int Id in Threads)
                    {
                        if (Kind == wclMessageSynchronizationKind.skThread)
                            Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, Id);
                        else
                            Assert.Equal(Thread.CurrentThread.ManagedThreadId, Id);
                    }
                });
            }
            finally
            {
                wclMessageBroadcaster.SetSyncMethod(wclMessageSynchronizationKind.skMessages);
            }
        }

        [Fact]
        public void ReceiverRefusesWhatItsStateForbids()
        {
            OnOwnThread(() =>
            {
                wclMessageReceiver Receiver = new wclMessageReceiver();
                wclMessage Message = new wclMessage(1, USER);

                // Close and Post before Open, a second Open, a null Post and a Post after Close
                // each give their own nonzero code, while the valid Open and Close give 0.
                Assert.Equal(69632, Receiver.Close());
                Assert.Equal(69634, Receiver.Post(Message));
                Assert.Equal(0, Receiver.Open());
                Assert.Equal(69633, Receiver.Open());
                // The null message is refused with a code distinct from the state codes, even
                // though the receiver is open.
                Assert.Equal(65536, Receiver.Post(null));
                Assert.Equal(0, Receiver.Close());
                Assert.Equal(69634, Receiver.Post(Message));
                Message.Release();
            });
        }

        [Fact]
        public void BroadcasterReachesEveryOpenReceiver()
        {
            OnOwnThread(() =>
            {
                wclMessageReceiver First = new wclMessageReceiver();
                wclMessageReceiver Second = new wclMessageReceiver();
                int FirstCount = 0;
                int SecondCount = 0;
                First.OnMessage += (Message) => FirstCount++;
                Second.OnMessage += (Message) => SecondCount++;
                Assert.Equal(0, First.Open());
                Assert.Equal(0, Second.Open());

                wclMessage Msg = new wclMessage(1, USER);
                Assert.Equal(0, wclMessageBroadcaster.Broadcast(Msg));
                Msg.Release();
                // ProcessMessages delivers what is queued without the window's help; the posted
                // wake-ups then find nothing left.
                Assert.Equal(0, wclMessageBroadcaster.ProcessMessages());
                Assert.Equal(1, FirstCount);
                Assert.Equal(1, SecondCount);
                // Pumping afterwards must not raise either count, so each receiver got the
                // broadcast exactly once.
                Pump(() => false, 200);
                Assert.Equal(1, FirstCount);
                Assert.Equal(1, SecondCount);

                // Changing the synchronization method while receivers are open is refused, and
                // GetSyncMethod shows the method left as it was.
                Assert.Equal(0x12009, wclMessageBroadcaster.SetSyncMethod(wclMessageSynchronizationKind.skThread));
                Assert.Equal(wclMessageSynchronizationKind.skMessages, wclMessageBroadcaster.GetSyncMethod());

                Assert.Equal(0, First.Close());
                Assert.Equal(0, Second.Close());
                Msg = new wclMessage(1, USER);
                // With every receiver closed, a broadcast has no one to reach and returns a
                // nonzero code instead of 0.
                Assert.Equal(0x12007, wclMessageBroadcaster.Broadcast(Msg));
                Msg.Release();
            });
        }

        [Fact]
        public void DeviceChangesReachEveryOpenReceiver()
        {
            Guid Interface = Guid.NewGuid();
            Guid Class = Guid.NewGuid();
            string Instance = @"USB\VID_1234&PID_5678\7&1A2B";
            OnOwnThread(() =>
            {
                wclMessageReceiver First = new wclMessageReceiver();
                wclMessageReceiver Second = new wclMessageReceiver();
                List<wclHardwareChangeMessage> Changes = new List<wclHardwareChangeMessage>();
                int SecondCount = 0;
                First.OnMessage += (Message) => Changes.Add(Message as wclHardwareChangeMessage);
                Second.OnMessage += (Message) => SecondCount++;
                Assert.Equal(0, First.Open());
                Assert.Equal(0, Second.Open());

                // One plug and one removal of the same instance should give each receiver two
                // hardware-change messages, the first with Inserted true and the second false.
                wclStandIn.PlugDevice(Interface, Class, Instance);
                wclStandIn.RemoveDevice(Instance);
                Pump(() => Changes.Count == 2 && SecondCount == 2);
                First.Close();
                Second.Close();

                Assert.Equal(2, Changes.Count);
                Assert.Equal(2, SecondCount);
                for (int i = 0; i < 2; i++)
                {
                    Assert.Equal(Interface, Changes[i].InterfaceClass);
                    Assert.Equal(Class, Changes[i].DeviceClass);
                    Assert.Equal(Instance, Changes[i].Instance);
                    Assert.Equal(i == 0, Changes[i].Inserted);
                }

                // the last receiver closes while the window thread broadcasts a change: holding
                // the broadcaster's mutex lets the broadcast start first and end last
                Assert.Equal(0, First.Open());
                ManualResetEvent Held = new ManualResetEvent(false);
                ManualResetEvent Go = new ManualResetEvent(false);
                Thread Holder = new Thread(() =>
                {
                    // The holder opens the broadcaster's named mutex already owned and then waits
                    // on it again, taking it recursively; both holds end with the single release
                    // below only after Go and a further 200 ms.
                    IntPtr Mtx = wclHelpers.CreateMutex("WCL_MESSAGE_BROADCASTER_MUTEX", true);
                    wclWinAPI.WaitForSingleObject(Mtx, wclWinAPI.INFINITE);
                    Held.Set();
                    Go.WaitOne();
                    Thread.Sleep(200);
                    wclWinAPI.ReleaseMutex(Mtx);
                    wclWinAPI.CloseHandle(Mtx);
                });
                Holder.Start();
                Held.WaitOne();
                // A background thread cannot keep the process alive if the broadcast hangs;
                // Plug.Join then fails the test with its message.
                Thread Plug = new Thread(() => wclStandIn.PlugDevice(Interface, Class, Instance + "C"));
                Plug.IsBackground = true;
                Plug.Start();
                // The pause lets the plug thread reach the broadcast and block on the mutex before
                // the holder is released.
                Thread.Sleep(200);
                Go.Set();
                Assert.Equal(0, First.Close());
                Assert.True(Plug.Join(5000), "the device change did not end");
                Assert.True(Holder.Join(5000));
            });
        }

        [Fact]
        public void PowerEventsReachTheMonitorAsStates()
        {
            OnOwnThread(() =>
            {
                wclPowerEventsMonitor Monitor = new wclPowerEventsMonitor();
                List<wclPowerState> States = new List<wclPowerState>();
                Monitor.OnPowerStateChanged += (Sender, State) => States.Add(State);

                // Close before Open and a second Open each return a nonzero code of their own.
                Assert.Equal(90113, Monitor.Close());
                Assert.Equal(0, Monitor.Open());
                Assert.Equal(90112, Monitor.Open());
                // The four raw power events are broadcast in order and must come back as the four
                // states listed below in the same order, the last one not matching any named
                // state.
                foreach (uint Event in new uint[] { 4, 7, 18, 10 })
                    wclStandIn.PowerBroadcast(Event);
                Pump(() => States.Count == 4);
                Assert.Equal(0, Monitor.Close());
                Assert.False(Monitor.Active);

                Assert.Equal(new wclPowerState[] { wclPowerState.psSuspend, wclPowerState.psResume,
                    wclPowerState.psResumeAutomatic, wclPowerState.psUnknown }, States);
            });
        }
    }

    public class wclHelpersTests
    {
        [Fact]
        public void CodesAndWordsAreTakenApart()
        {
            // The Win32 code goes into the low 16 bits under 0x8007, so 5 gives 0x80070005 and
            // 0x1FFFF keeps only 0xFFFF; 0 stays 0 and a negative value is passed back unchanged.
            Assert.Equal(unchecked((int)0x80070005), wclHelpers.HResultFromWin32(5));
            Assert.Equal(unchecked((int)0x8007FFFF), wclHelpers.HResultFromWin32(0x1FFFF));
            Assert.Equal(0, wclHelpers.HResultFromWin32(0));
            Assert.Equal(-5, wclHelpers.HResultFromWin32(-5));
            // Success is judged by sign, so 0x00030001 counts as succeeded and 0x80070005,
            // negative as an int, as failed.
            Assert.True(wclHelpers.Succeeded(0x00030001));
            Assert.False(wclHelpers.Failed(0x00030001));
            Assert.True(wclHelpers.Failed(unchecked((int)0x80070005)));
            Assert.False(wclHelpers.Succeeded(unchecked((int)0x80070005)));

            Assert.Equal(0x5678, wclHelpers.LoWord(0x12345678));
            Assert.Equal(0x1234, wclHelpers.HiWord(0x12345678));
            Assert.Equal(0x34, wclHelpers.LoByte(0x1234));
            Assert.Equal(0x12, wclHelpers.HiByte(0x1234));

            // IncPtr adds or subtracts a byte offset, here across the 32-bit boundary and
            // downwards by 16.
            Assert.Equal(new IntPtr(0x100000010), wclHelpers.IncPtr(new IntPtr(0x100000000), 16));
            Assert.Equal(new IntPtr(0xF0), wclHelpers.IncPtr(new IntPtr(0x100), -16));
        }

        [Fact]
        public void AllocatedMemoryIsZeroFilled()
        {
            // The block is filled with 0xAA and freed first, so that memory handed back from the
            // same place would show 0xAA unless AllocHGlobal clears it.
            IntPtr Dirty = Marshal.AllocHGlobal(256);
            for (int i = 0; i < 256; i++)
                Marshal.WriteByte(Dirty, i, 0xAA);
            Marshal.FreeHGlobal(Dirty);

            IntPtr Block = wclHelpers.AllocHGlobal(256);
            Assert.NotEqual(IntPtr.Zero, Block);
            byte[] Bytes = new byte[256];
            Marshal.Copy(Block, Bytes, 0, 256);
            Marshal.FreeHGlobal(Block);
            Assert.All(Bytes, (b) => Assert.Equal(0, b));
        }

        [Fact]
        public void UniqueMutexNameCarriesTheProcessId()
        {
            string Name = "wclTestMutex" + Guid.NewGuid().ToString("N");
            // The unique mutex is created owned by this thread; the test shows that appending the
            // process id as eight hex digits reaches the same mutex, while the bare name is a
            // different one.
            IntPtr Unique = wclHelpers.CreateMutex(Name, true, true);
            IntPtr Plain = wclHelpers.CreateMutex(Name + Process.GetCurrentProcess().Id.ToString("X8"), false);
            IntPtr Other = wclHelpers.CreateMutex(Name, false);

            uint Plain2 = 0;
            uint Other2 = 0;
            Thread Waiter = new Thread(() =>
            {
                // From another thread, Plain times out because this thread owns the unique mutex,
                // while Other is free and is taken; the waiter releases it because a mutex can
                // only be released by its owner.
                Plain2 = wclWinAPI.WaitForSingleObject(Plain, 0);
                Other2 = wclWinAPI.WaitForSingleObject(Other, 0);
                wclWinAPI.ReleaseMutex(Other);
            });
            Waiter.Start();
            Assert.True(Waiter.Join(5000));

            // The unique mutex is released here because only the creating thread owns it.
            Assert.True(wclWinAPI.ReleaseMutex(Unique));
            foreach (IntPtr Handle in new IntPtr[] { Unique, Plain, Other })
                wclWinAPI.CloseHandle(Handle);
            Assert.Equal(wclWinAPI.WAIT_TIMEOUT, Plain2);
            Assert.Equal(wclWinAPI.WAIT_OBJECT_0, Other2);
        }

        [Fact]
        public void AlertableWaitsRunQueuedApcsAndEndEarly()
        {
            OnOwnThread(() =>
            {
                IntPtr Thread;
                // GetCurrentThread gives a pseudo-handle, so it is duplicated into a real handle
                // that QueueUserAPC can target.
                Assert.True(wclWinAPI.DuplicateHandle(wclWinAPI.GetCurrentProcess(), wclWinAPI.GetCurrentThread(),
                    wclWinAPI.GetCurrentProcess(), out Thread, 0, false, wclWinAPI.DUPLICATE_SAME_ACCESS));
                int Ran = 0;
                wclWinAPI.PAPCFUNC Apc = (Param) => Ran++;
                IntPtr Event = wclWinAPI.CreateEvent(IntPtr.Zero, true, false, null);
                ManualResetEvent NetEvent = new ManualResetEvent(false);

                // With no APC queued, SleepEx runs its full 10 ms and returns false; with one
                // queued it returns true at once and the APC runs once.
                Assert.False(wclHelpers.SleepEx(10));
                Assert.NotEqual(0u, wclWinAPI.QueueUserAPC(Apc, Thread, UIntPtr.Zero));
                Assert.True(wclHelpers.SleepEx(5000));
                Assert.Equal(1, Ran);

                // An empty or null handle list is rejected with UInt32.MaxValue rather than waited
                // on.
                Assert.Equal(UInt32.MaxValue, wclHelpers.WaitEx(new IntPtr[0], 10));
                Assert.Equal(UInt32.MaxValue, wclHelpers.WaitEx((WaitHandle[])null, 10));
                Assert.Equal(wclWinAPI.WAIT_TIMEOUT, wclHelpers.WaitEx(new IntPtr[] { Event }, 10));
                wclWinAPI.QueueUserAPC(Apc, Thread, UIntPtr.Zero);
                // A queued APC ends the 5000 ms wait early with WAIT_IO_COMPLETION rather than the
                // event's index.
                Assert.Equal(wclErrors.WAIT_IO_COMPLETION, wclHelpers.WaitEx(new IntPtr[] { Event }, 5000));
                Assert.Equal(2, Ran);

                IntPtr Unset = wclWinAPI.CreateEvent(IntPtr.Zero, true, false, null);
                wclWinAPI.SetEvent(Event);
                NetEvent.Set();
                // With the second handle signalled, both the raw-handle and the WaitHandle
                // overloads return its index, 1.
                Assert.Equal(1u, wclHelpers.WaitEx(new IntPtr[] { Unset, Event }, 5000));
                Assert.Equal(1u, wclHelpers.WaitEx(new WaitHandle[] { new ManualResetEvent(false), NetEvent }, 5000));

                wclWinAPI.CloseHandle(Unset);
                wclWinAPI.CloseHandle(Event);
                wclWinAPI.CloseHandle(Thread);
            });
        }

        [Fact]
        public void ErrorInfoIsLookedUpInTheList()
        {
            string File = Path.GetTempFileName();
            string Address = wclHelpers.ErrorInfoAddress;
            // The list is XML keyed by the code written as eight hex digits; the third entry has
            // no const attribute.
            System.IO.File.WriteAllText(File,
                "<errors><framework name=\"Communication\"><category name=\"Connection\">" +
                "<error value=\"00030001\" const=\"WCL_E_CONNECTION_NOT_ACTIVE\">The connection is not active.</error>" +
                "<error value=\"80070005\" const=\"E_ACCESSDENIED\">Access denied.</error>" +
                "<error value=\"00030002\">No constant.</error>" +
                "</category></framework></errors>");
            try
            {
                wclHelpers.ErrorInfoAddress = File;
                string Framework, Category, Constant, Description;

                Assert.True(wclHelpers.GetErrorInfo(0x00030001, out Framework, out Category, out Constant, out Description));
                Assert.Equal(new string[] { "Communication", "Connection", "WCL_E_CONNECTION_NOT_ACTIVE", "The connection is not active." },
                    new string[] { Framework, Category, Constant, Description });

                Assert.True(wclHelpers.GetErrorInfo(unchecked((int)0x80070005), out Framework, out Category, out Constant, out Description));
                Assert.Equal("E_ACCESSDENIED", Constant);

                // An unlisted code and an entry without a constant both make GetErrorInfo return
                // false and leave all four outputs empty.
                foreach (int Missing in new int[] { 0x00030009, 0x00030002 })
                {
                    Assert.False(wclHelpers.GetErrorInfo(Missing, out Framework, out Category, out Constant, out Description));
                    Assert.Equal("", Framework + Category + Constant + Description);
                }

                // A missing list file makes the lookup fail instead of throwing.
                wclHelpers.ErrorInfoAddress = File + ".missing";
                Assert.False(wclHelpers.GetErrorInfo(0x00030001, out Framework, out Category, out Constant, out Description));
            }
            finally
            {
                // ErrorInfoAddress is static, so it is restored before the temporary file is
                // deleted and other tests see the address they expect.
                wclHelpers.ErrorInfoAddress = Address;
                System.IO.File.Delete(File);
            }
        }
    }
}
