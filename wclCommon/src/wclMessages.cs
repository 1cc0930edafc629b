/*
 * Ref-counted messages, each tagged with a category and an id, and a receiver that hands messages
 * posted from any thread to handlers on one chosen thread. Open copies the broadcaster's sync
 * method and builds the matching signal: an APC to the opening thread, a posted window message to
 * a window owned by the opening thread, or a window on a dedicated pump thread. It then subscribes
 * the receiver. Post adds a reference, queues the message under a lock and signals. The signal
 * leads to ProcessMessages, which takes the queue and calls DoMessage and OnMessage for each
 * message before releasing it. Close unsubscribes, tears the signal down and releases whatever is
 * still queued.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;

namespace wclCommon
{
  public delegate void wclMessageEvent(wclMessage Message);

  /// <summary>
  /// Id is only meaningful together with Category. The system category uses ids 1 and 2 below.
  /// </summary>
  public class wclMessage
  {
    public const Byte WCL_MSG_CATEGORY_SYSTEM = 1;
    public const Byte WCL_MSG_CATEGORY_WIFI = 2;
    public const Byte WCL_MSG_CATEGORY_BLUETOOTH = 3;
    public const Byte WCL_MSG_CATEGORY_IRDA = 4;
    public const Byte WCL_MSG_CATEGORY_SERIAL = 5;
    public const Byte WCL_MSG_CATEGORY_USB = 6;
    public const Byte WCL_MSG_CATEGORY_WII = 7;
    public const Byte WCL_MSG_CATEGORY_KINECT = 8;
    public const Byte WCL_MSG_CATEGORY_CONNECTION = 9;
    public const Byte WCL_MSG_CATEGORY_USER = 200;

    public const Byte WCL_MSG_ID_SYS_HARDWARE_CHANGED = 1;
    public const Byte WCL_MSG_ID_SYS_POWER_STATE_CHANGED = 2;

    private Byte FId;
    private Byte FCategory;

    /// <summary>
    /// Starts at 1 for the creator. It is changed only through Interlocked, because Post and
    /// ProcessMessages touch it from different threads.
    /// </summary>
    private Int32 FRefCounter;

    /// <summary>
    /// Hook that runs when the count reaches zero. The base class has nothing to free.
    /// </summary>
    protected virtual void Free()
    {
    }

    public void AddRef()
    {
      Interlocked.Increment(ref FRefCounter);
    }

    public void Release()
    {
      // Decrement returns the new count, so only the call that takes it from 1 to 0 runs Free.
      if (Interlocked.Decrement(ref FRefCounter) == 0)
      {
        Free();
      }
    }

    public Byte Category
    {
      get { return FCategory; }
    }

    public Byte Id
    {
      get { return FId; }
    }

    public wclMessage(Byte Id, Byte Category)
    {
      this.FId = Id;
      this.FCategory = Category;
      this.FRefCounter = 1;
    }
  }

  public class wclSystemCategoryMessage: wclMessage
  {
    public wclSystemCategoryMessage(Byte Id) : base(Id, WCL_MSG_CATEGORY_SYSTEM)
    {
    }
  }

  /// <summary>
  /// Immutable payload of a device arrival or removal. Its fields are set only in the constructor.
  /// </summary>
  public class wclHardwareChangeMessage : wclSystemCategoryMessage
  {
    private Guid FInterfaceClass;
    private Guid FDeviceClass;
    private String FInstance;
    private Boolean FInserted;

    public Guid InterfaceClass
    {
      get { return FInterfaceClass; }
    }

    public Guid DeviceClass
    {
      get { return FDeviceClass; }
    }

    public String Instance
    {
      get { return FInstance; }
    }

    public Boolean Inserted
    {
      get { return FInserted; }
    }

    public wclHardwareChangeMessage(Guid InterfaceClass, Guid DeviceClass, String Instance, Boolean Inserted)
      : base(WCL_MSG_ID_SYS_HARDWARE_CHANGED)
    {
      this.FInterfaceClass = InterfaceClass;
      this.FDeviceClass = DeviceClass;
      this.FInstance = Instance;
      this.FInserted = Inserted;
    }
  }

  public class wclPowerStateChangeMessage : wclSystemCategoryMessage
  {
    private UInt32 FState;

    public UInt32 State
    {
      get { return FState; }
    }

    public wclPowerStateChangeMessage(UInt32 State)
      : base(WCL_MSG_ID_SYS_POWER_STATE_CHANGED)
    {
      this.FState = State;
    }
  }

  public class wclWiFiCategoryMessage: wclMessage
  {
    public wclWiFiCategoryMessage(Byte Id) : base(Id, WCL_MSG_CATEGORY_WIFI)
    {
    }
  }

  public class wclBluetoothCategoryMessage : wclMessage
  {
    public wclBluetoothCategoryMessage(Byte Id) : base(Id, WCL_MSG_CATEGORY_BLUETOOTH)
    {
    }
  }

  public class wclIrDACategoryMessage : wclMessage
  {
    public wclIrDACategoryMessage(Byte Id) : base(Id, WCL_MSG_CATEGORY_IRDA)
    {
    }
  }

  public class wclSerialCategoryMessage : wclMessage
  {
    public wclSerialCategoryMessage(Byte Id) : base(Id, WCL_MSG_CATEGORY_SERIAL)
    {
    }
  }

  public class wclUsbCategoryMessage : wclMessage
  {
    public wclUsbCategoryMessage(Byte Id) : base(Id, WCL_MSG_CATEGORY_USB)
    {
    }
  }

  public class wclWiiCategoryMessage : wclMessage
  {
    public wclWiiCategoryMessage(Byte Id) : base(Id, WCL_MSG_CATEGORY_WII)
    {
    }
  }

  public class wclKinectCategoryMessage : wclMessage
  {
    public wclKinectCategoryMessage(Byte Id)
      : base(Id, WCL_MSG_CATEGORY_KINECT)
    {
    }
  }

  public class wclConnectionCategoryMessage : wclMessage
  {
    public wclConnectionCategoryMessage(Byte Id)
      : base(Id, WCL_MSG_CATEGORY_CONNECTION)
    {
    }
  }

  public class wclMessageReceiver
  {
    /// <summary>
    /// RegisterWindowMessage returns the same id system-wide for this string, which is why WndProc
    /// also checks wParam.
    /// </summary>
    private const String WCL_MESSAGING_MESSAGE = "WCL_MESSAGING_MESSAGE";

    /// <summary>
    /// Copied from wclMessageBroadcaster.SyncMethod on each Open, so a later change to SyncMethod
    /// does not affect a receiver that is already open.
    /// </summary>
    private wclMessageSynchronizationKind FKind;

    private List<wclMessage> FMessages;
    /// <summary>
    /// Lock object that guards FMessages and the FListening changes made by Post and Close.
    /// </summary>
    private Object FMessagesCS;

    /// <summary>
    /// A real handle to the opening thread. GetCurrentThread alone returns a pseudo-handle that
    /// would mean whichever thread uses it.
    /// </summary>
    private IntPtr FThreadHandle;
    /// <summary>
    /// Keeps the APC delegate reachable while QueueUserAPC holds a pointer to it.
    /// </summary>
    private wclWinAPI.PAPCFUNC FMsgApcFuncCb;

    private IntPtr FWndThreadEvent;
    private System.Threading.Thread FWndThread;
    private Int32 FWndThreadResult;

    private UInt32 FMsg;
    private IntPtr FWnd;
    private IntPtr FOldWndProc;
    /// <summary>
    /// Keeps the window procedure delegate alive for as long as the window calls its function
    /// pointer.
    /// </summary>
    private wclUser32.WindowProc FWndProc;

    private Boolean FListening;

    private wclMessageEvent FOnMessage;

    private Int32 FWndThreadId;
    private Int32 FThreadId;

    private IntPtr WndProc(IntPtr hwnd, UInt32 uMsg, IntPtr wParam, IntPtr lParam)
    {
      // Acts only on the registered message carrying WCL_MESSAGE_POST. Other senders of the same
      // registered id fall through to DefWindowProc.
      if (uMsg == FMsg && wParam == WCL_MESSAGE_POST)
      {
        ProcessMessages();
        return IntPtr.Zero;
      }
      else if (uMsg == wclUser32.WM_DESTROY)
      {
        // In skMessages mode, DestroySyncWnd restores the old procedure before destroying the
        // window, so this branch is reached through the WM_CLOSE that skThread posts.
        // PostQuitMessage then ends the loop in WndThread.
        DestroySyncWnd();
        wclUser32.PostQuitMessage(0);
        return IntPtr.Zero;
      }
      else if (uMsg == wclUser32.WM_CLOSE)
      {
        // DestroyWindow has to run on the thread that created the window, so DestroySyncObj posts
        // WM_CLOSE here instead of destroying the window directly.
        wclUser32.wclDestroyWindow(FWnd);
        return IntPtr.Zero;
      }
      else
      {
        return wclUser32.DefWindowProc(hwnd, uMsg, wParam, lParam);
      }
    }

    private void WndThread()
    {
      // The window is created on this thread so that its messages are dispatched here. The result
      // is stored before the event is set, so CreateSyncObj reads a final value.
      FWndThreadResult = CreateSyncWnd();

      wclWinAPI.SetEvent(FWndThreadEvent);

      if (FWndThreadResult == 0)
      {
        wclUser32.MSG Msg;

        // GetMessage returns false on WM_QUIT, which ends the thread.
        while (wclUser32.GetMessage(out Msg, IntPtr.Zero, 0, 0))
        {
          wclUser32.TranslateMessage(ref Msg);
          wclUser32.DispatchMessage(ref Msg);
        }
      }
    }

    private void MsgApcFunc(UIntPtr lpParam)
    {
      // Runs on the opening thread while that thread waits alertably.
      ProcessMessages();
    }

    private Int32 CreateSyncObj()
    {
      Boolean R;

      FKind = wclMessageBroadcaster.SyncMethod;

      if (FKind == wclMessageSynchronizationKind.skApc)
      {
        // Runs on the thread calling Open, so that thread becomes the one that receives the APCs.
        R = wclWinAPI.DuplicateHandle(wclWinAPI.GetCurrentProcess(), wclWinAPI.GetCurrentThread(), wclWinAPI.GetCurrentProcess(), out FThreadHandle,
          0, false, wclWinAPI.DUPLICATE_SAME_ACCESS);

        if (!R)
        {
          return 69636;
        }

        FMsgApcFuncCb = MsgApcFunc;

        return 0;
      }
      else
      {
        FMsg = wclUser32.RegisterWindowMessage(WCL_MESSAGING_MESSAGE);

        if (FMsg == 0)
        {
          return 69636;
        }

        Int32 Res;

        if (FKind == wclMessageSynchronizationKind.skThread)
        {
          FWndThreadResult = 0;

          // Manual-reset event that starts unsignalled and is set once by WndThread.
          FWndThreadEvent = wclWinAPI.CreateEvent(IntPtr.Zero, true, false, null);
          if (FWndThreadEvent == IntPtr.Zero)
          {
            Res = 69637;
          }
          else
          {
            try
            {
              FWndThread = new System.Threading.Thread(WndThread);
            }
            catch
            {
              FWndThread = null;
            }

            if (FWndThread == null)
            {
              Res = 69637;
            }
            else
            {
              FWndThreadId = FWndThread.ManagedThreadId;
              FWndThread.Start();

              // Blocks without a time limit until the window thread has either created its window
              // or failed.
              wclWinAPI.WaitForSingleObject(FWndThreadEvent, uint.MaxValue);

              Res = FWndThreadResult;
              if (Res != 0)
              {
                // A failed window thread returns right after signalling, so Join returns promptly.
                FWndThread.Join();
                FWndThread = null;
                FWndThreadId = 0;
              }
            }

            // The event is closed here only on failure. On success it is kept until
            // DestroySyncObj.
            if (Res != 0)
            {
              wclWinAPI.CloseHandle(FWndThreadEvent);
              FWndThreadEvent = IntPtr.Zero;
            }
          }
        }
        else
        {
          Res = CreateSyncWnd();
        }

        // FMsg = 0 tells DestroySyncObj there is no window-based object to tear down.
        if (Res != 0)
        {
          FMsg = 0;
        }

        return Res;
      }
    }

    private Int32 CreateSyncWnd()
    {
      FWnd = wclUser32.wclCreateWindow("WindowForMessage");

      if (FWnd == IntPtr.Zero)
      {
        return 69637;
      }

      FWndProc = WndProc;
      // Subclasses the window. The old procedure is kept so that DestroySyncWnd can put it back.
      FOldWndProc = wclUser32.SetWindowLong(FWnd, wclUser32.GWL_WNDPROC, Marshal.GetFunctionPointerForDelegate(FWndProc));

      return 0;
    }

    private Int32 DestroySyncObj()
    {
      if (FKind == wclMessageSynchronizationKind.skApc)
      {
        while (wclWinAPI.SleepEx(0, true) == wclErrors.WAIT_IO_COMPLETION) ;

        wclWinAPI.CloseHandle(FThreadHandle);
        FThreadHandle = IntPtr.Zero;

        FMsgApcFuncCb = null;

        return 0;
      }
      else
      {
        if (FMsg == 0)
        {
          return 0;
        }

        if (FKind == wclMessageSynchronizationKind.skThread)
        {
          // Starts the chain WM_CLOSE, DestroyWindow, WM_DESTROY, PostQuitMessage, which ends the
          // window thread.
          wclUser32.PostMessage(FWnd, wclUser32.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);

          // Skips Join when Close runs on the window thread itself, for example from a handler,
          // because a thread cannot wait for its own end.
          if (FWndThreadId != System.Threading.Thread.CurrentThread.ManagedThreadId)
          {
            FWndThread.Join();
          }

          FWndThread = null;
          FWndThreadId = 0;

          wclWinAPI.CloseHandle(FWndThreadEvent);
          FWndThreadEvent = IntPtr.Zero;
          FWndThreadResult = 0;

          FMsg = 0;

          return 0;
        }
        else
        {
          Int32 Res = DestroySyncWnd();

          FMsg = 0;

          return Res;
        }
      }
    }

    private Int32 DestroySyncWnd()
    {
      if (FWnd == IntPtr.Zero)
      {
        return 69638;
      }

      // The old procedure is restored before FWndProc is cleared, so the window never calls a
      // collected delegate.
      wclUser32.SetWindowLong(FWnd, wclUser32.GWL_WNDPROC, FOldWndProc);
      FOldWndProc = IntPtr.Zero;

      FWndProc = null;

      // Only skMessages destroys the window here. In skThread this method is called while
      // WM_DESTROY is already being handled.
      if (FKind == wclMessageSynchronizationKind.skMessages)
      {
        wclUser32.wclDestroyWindow(FWnd);        
      }

      FWnd = IntPtr.Zero;

      return 0;
    }

    private Int32 Synchronize()
    {
      if (FKind == wclMessageSynchronizationKind.skApc)
      {
        // QueueUserAPC returns nonzero on success, so the check is inverted compared with the
        // other codes.
        UInt32 Err = wclWinAPI.QueueUserAPC(FMsgApcFuncCb, FThreadHandle, UIntPtr.Zero);
        if (Err != 0)
        {
          return 0;
        }
        else
        {
          return 69635;
        }
      }
      else
      {
        if (wclUser32.PostMessage(FWnd, FMsg, WCL_MESSAGE_POST, IntPtr.Zero))
        {
          return 0;
        }
        else
        {
          return 69635;
        }
      }
    }

    internal void ProcessMessages()
    {
      if (FListening)
      {
        // Takes a snapshot of the queue under the lock and delivers outside it, so other threads
        // can keep posting while handlers run.
        List<wclMessage> Msgs = new List<wclMessage>();

        lock (FMessagesCS)
        {
          foreach (wclMessage Message in FMessages)
          {
            Msgs.Add(Message);
          }

          FMessages.Clear();
        }

        // FListening is rechecked before each message. For example, if the handler for the first
        // of three messages calls Close, the other two are released without being delivered.
        while (FListening && Msgs.Count > 0)
        {
          wclMessage Message = Msgs[0];
          Msgs.RemoveAt(0);

          DoMessage(Message);

          Message.Release();
        }

        foreach (wclMessage Message in Msgs)
        {
          Message.Release();
        }

        Msgs.Clear();
      }
    }

    protected virtual void DoMessage(wclMessage Message)
    {
      if (FOnMessage != null)
      {
        FOnMessage(Message);
      }
    }

    /*
     * Public part
     * 
     */

    public wclMessageReceiver()
    {
      this.FMessages = new List<wclMessage>();
      this.FMessagesCS = new Object();

      this.FListening = false;
      this.FOnMessage = null;

      this.FMsg = 0;
      this.FWnd = IntPtr.Zero;
      this.FOldWndProc = IntPtr.Zero;
      this.FWndProc = null;

      this.FKind = wclMessageSynchronizationKind.skMessages;

      this.FWndThread = null;
      this.FWndThreadResult = 0;
      this.FWndThreadEvent = IntPtr.Zero;

      this.FMsgApcFuncCb = null;
      this.FThreadHandle = IntPtr.Zero;

      this.FThreadId = 0;
      this.FWndThreadId = 0;
    }

    /// <summary>
    /// Releases queued messages and the native signal if the owner never called Close.
    /// </summary>
    ~wclMessageReceiver()
    {
      Close();

      FMessagesCS = null;
    }

    public Int32 Close()
    {
      if (!FListening)
      {
        return 69632;
      }

      // Taking the lock makes the flag change wait for any Post in progress, and any later Post
      // then sees false and queues nothing.
      lock (FMessagesCS)
      {
        FListening = false;
      }

      wclMessageBroadcaster.Unsubscribe(this);
      DestroySyncObj();

      // Drops the references that Post added for messages never processed.
      foreach (wclMessage Message in FMessages)
      {
        Message.Release();
      }

      FMessages.Clear();

      FThreadId = 0;

      return 0;
    }

    public Int32 Open()
    {
      if (FListening)
      {
        return 69633;
      }

      Int32 Res = CreateSyncObj();

      if (Res == 0)
      {
          // Records the opening thread. Post uses it to decide whether synchronous delivery is
          // allowed.
          FListening = true;
          FThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;

        Res = wclMessageBroadcaster.Subscribe(this);

        if (Res != 0)
        {
          // Undoes the signal object if subscribing fails, leaving the receiver closed.
          DestroySyncObj();
          FListening = false;
          FThreadId = 0;
        }
      }

      return Res;
    }

    public Int32 Post(wclMessage Message, Boolean Sync = false)
    {
      if (Message == null)
      {
        return wclErrors.WCL_E_INVALID_ARGUMENT;
      }

      Monitor.Enter(FMessagesCS);

      if (!FListening)
      {
        Monitor.Exit(FMessagesCS);
        return 69634;
      }

      // Synchronous delivery happens only when Post is called on the thread that opened the
      // receiver. From any other thread, Sync is ignored and the message is queued.
      if (System.Threading.Thread.CurrentThread.ManagedThreadId == FThreadId)
      {
        if (Sync)
        {
          Monitor.Exit(FMessagesCS);
          // A direct call adds no reference. The caller keeps its own reference and releases it.
          DoMessage(Message);
          return 0;
        }
      }

      // This queued reference belongs to the receiver. It is dropped after delivery, by Close, or
      // just below if signalling fails.
      Message.AddRef();
      FMessages.Add(Message);

      Int32 Res = Synchronize();
      if (Res != 0)
      {
        // On a failed signal the message is taken back out, so nothing is queued without a pending
        // signal.
        FMessages.Remove(Message);
        Message.Release();
      }

      Monitor.Exit(FMessagesCS);

      return Res;
    }

    /*
     * Properties
     * 
     */
    public Boolean Listening
    {
      get { return FListening; }
    }

    /*
     * Events
     * 
     */
    public event wclMessageEvent OnMessage
    {
      add
      {
        // A lock-free add. If another thread swapped FOnMessage between the read and the exchange,
        // CompareExchange returns the newer value and the loop retries with it.
        wclMessageEvent Current = FOnMessage;
        wclMessageEvent Prev;
        do
        {
          Prev = Current;
          wclMessageEvent Combined = (wclMessageEvent)Delegate.Combine(Prev, value);
          Current = Interlocked.CompareExchange<wclMessageEvent>(ref FOnMessage, Combined, Prev);
        }
        while (!Object.ReferenceEquals(Current, Prev));
      }
      remove
      {
        wclMessageEvent Current = FOnMessage;
        wclMessageEvent Prev;
        do
        {
          Prev = Current;
          wclMessageEvent Removed = (wclMessageEvent)Delegate.Remove(Prev, value);
          Current = Interlocked.CompareExchange<wclMessageEvent>(ref FOnMessage, Removed, Prev);
        }
        while (!Object.ReferenceEquals(Current, Prev));
      }
    }

    /// <summary>
    /// Marks posts made by this class as wParam 1, distinguishing them from other uses of the
    /// shared registered message.
    /// </summary>
    private static IntPtr WCL_MESSAGE_POST = new IntPtr(1);
  }
}
