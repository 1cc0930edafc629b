// Stand-in for the parts of user32 that wclCommon calls. Windows is not on this machine: a hidden
// window belongs to the thread that creates it, each thread has its own message queue, window
// procedures are native function pointers, and a sent message runs on the window's thread while
// the sender waits. Device notifications reach the windows registered for them (see wclStandIn).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace wclCommon
{
  public static unsafe class wclUser32
  {
    public const UInt32 WM_NULL = 0x0000;
    public const UInt32 WM_DESTROY = 0x0002;
    public const UInt32 WM_CLOSE = 0x0010;
    public const UInt32 WM_QUIT = 0x0012;
    public const UInt32 WM_DEVICECHANGE = 0x0219;

    public const Int32 GWL_WNDPROC = -4;

    private const UInt32 DBT_DEVTYP_DEVICEINTERFACE = 5;
    private const UInt32 DEVICE_NOTIFY_SERVICE_HANDLE = 0x00000001;
    private const UInt32 DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 0x00000004;

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate IntPtr WindowProc(IntPtr hwnd, UInt32 uMsg, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
      public Int32 x;
      public Int32 y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSG
    {
      public IntPtr hwnd;
      public UInt32 message;
      public IntPtr wParam;
      public IntPtr lParam;
      public UInt32 time;
      public POINT pt;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct DEV_BROADCAST_HDR
    {
      public UInt32 dbch_size;
      public UInt32 dbch_devicetype;
      public UInt32 dbch_reserved;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DEV_BROADCAST_DEVICEINTERFACE
    {
      public UInt32 dbcc_size;
      public UInt32 dbcc_devicetype;
      public UInt32 dbcc_reserved;
      public Guid dbcc_classguid;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
      public String dbcc_name;
    }

    private class wclMessageQueue
    {
      public Thread Owner = Thread.CurrentThread;
      public Queue<MSG> Posted = new Queue<MSG>();
      public Queue<wclSentMessage> Sent = new Queue<wclSentMessage>();
      public Boolean Quit;
      public Int32 ExitCode;
    }

    private class wclSentMessage
    {
      public MSG Msg;
      public IntPtr Result;
      public ManualResetEventSlim Done = new ManualResetEventSlim(false);
    }

    private class wclWindow
    {
      public IntPtr Proc;
      public wclMessageQueue Queue;
    }

    private class wclDeviceNotification
    {
      public IntPtr Window;
      public Boolean AllClasses;
      public Guid InterfaceClass;
    }

    [ThreadStatic]
    private static wclMessageQueue FQueue;

    private static readonly Dictionary<String, UInt32> FMessages = new Dictionary<String, UInt32>(StringComparer.OrdinalIgnoreCase);

    private static wclMessageQueue Queue
    {
      get
      {
        if (FQueue == null)
          FQueue = new wclMessageQueue();
        return FQueue;
      }
    }

    [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
    private static IntPtr DefaultWindowProc(IntPtr hwnd, UInt32 uMsg, IntPtr wParam, IntPtr lParam)
    {
      return DefWindowProc(hwnd, uMsg, wParam, lParam);
    }

    private static IntPtr CallWindowProc(wclWindow Wnd, MSG Msg)
    {
      return ((delegate* unmanaged[Stdcall]<IntPtr, UInt32, IntPtr, IntPtr, IntPtr>)Wnd.Proc)(Msg.hwnd, Msg.message,
        Msg.wParam, Msg.lParam);
    }

    public static IntPtr wclCreateWindow(String Name)
    {
      wclWindow Wnd = new wclWindow();
      Wnd.Proc = (IntPtr)(delegate* unmanaged[Stdcall]<IntPtr, UInt32, IntPtr, IntPtr, IntPtr>)&DefaultWindowProc;
      Wnd.Queue = Queue;
      return wclWinAPI.AddObject(Wnd);
    }

    /// <summary>
    /// As on Windows, only the thread that created a window destroys it; the window gets
    /// WM_DESTROY first.
    /// </summary>
    public static Boolean wclDestroyWindow(IntPtr hWnd)
    {
      wclWindow Wnd = wclWinAPI.GetObject<wclWindow>(hWnd);
      if (Wnd == null || Wnd.Queue != FQueue)
        return false;

      MSG Msg = new MSG();
      Msg.hwnd = hWnd;
      Msg.message = WM_DESTROY;
      CallWindowProc(Wnd, Msg);

      wclWinAPI.RemoveObject<wclWindow>(hWnd);
      return true;
    }

    public static IntPtr SetWindowLong(IntPtr hWnd, Int32 nIndex, IntPtr dwNewLong)
    {
      wclWindow Wnd = wclWinAPI.GetObject<wclWindow>(hWnd);
      // Only GWL_WNDPROC is handled here; other indices give 0 and change nothing, while Windows
      // also sets styles, user data and the rest.
      if (Wnd == null || nIndex != GWL_WNDPROC || dwNewLong == IntPtr.Zero)
        return IntPtr.Zero;

      IntPtr Old = Wnd.Proc;
      Wnd.Proc = dwNewLong;
      return Old;
    }

    /// <summary>
    /// Only WM_CLOSE is acted on here, and every message returns 0. The Windows default procedure
    /// handles many more messages.
    /// </summary>
    public static IntPtr DefWindowProc(IntPtr hWnd, UInt32 Msg, IntPtr wParam, IntPtr lParam)
    {
      if (Msg == WM_CLOSE)
        wclDestroyWindow(hWnd);
      return IntPtr.Zero;
    }

    public static UInt32 RegisterWindowMessage(String lpString)
    {
      if (String.IsNullOrEmpty(lpString))
        return 0;

      lock (FMessages)
      {
        UInt32 Msg;
        if (!FMessages.TryGetValue(lpString, out Msg))
        {
          Msg = 0xC000 + (UInt32)FMessages.Count;
          FMessages.Add(lpString, Msg);
        }
        return Msg;
      }
    }

    /// <summary>
    /// A zero hWnd gives false here, while Windows posts such a message to the calling thread's
    /// queue.
    /// </summary>
    public static Boolean PostMessage(IntPtr hWnd, UInt32 Msg, IntPtr wParam, IntPtr lParam)
    {
      wclWindow Wnd = wclWinAPI.GetObject<wclWindow>(hWnd);
      if (Wnd == null)
        return false;

      MSG M = new MSG();
      M.hwnd = hWnd;
      M.message = Msg;
      M.wParam = wParam;
      M.lParam = lParam;
      M.time = (UInt32)Environment.TickCount;
      lock (Wnd.Queue)
      {
        Wnd.Queue.Posted.Enqueue(M);
        Monitor.PulseAll(Wnd.Queue);
      }
      return true;
    }

    /// <summary>
    /// Runs the window procedure on the window's own thread and waits for its result; it gives 0
    /// if that thread ends first.
    /// </summary>
    public static IntPtr SendMessage(IntPtr hWnd, UInt32 Msg, IntPtr wParam, IntPtr lParam)
    {
      wclWindow Wnd = wclWinAPI.GetObject<wclWindow>(hWnd);
      if (Wnd == null)
        return IntPtr.Zero;

      wclSentMessage Sent = new wclSentMessage();
      Sent.Msg.hwnd = hWnd;
      Sent.Msg.message = Msg;
      Sent.Msg.wParam = wParam;
      Sent.Msg.lParam = lParam;
      if (Wnd.Queue == FQueue)
        return CallWindowProc(Wnd, Sent.Msg);

      lock (Wnd.Queue)
      {
        Wnd.Queue.Sent.Enqueue(Sent);
        Monitor.PulseAll(Wnd.Queue);
      }
      while (!Sent.Done.Wait(50))
      {
        if (!Wnd.Queue.Owner.IsAlive)
          return IntPtr.Zero;
      }
      return Sent.Result;
    }

    /// <summary>
    /// Waits for a posted message of the calling thread, running the messages sent to its windows
    /// meanwhile. Returns false on WM_QUIT, which comes after every message posted before it.
    /// </summary>
    public static Boolean GetMessage(out MSG lpMsg, IntPtr hWnd, UInt32 wMsgFilterMin, UInt32 wMsgFilterMax)
    {
      // hWnd and the filter range are ignored: every posted message of the thread is returned in
      // order, unlike Windows, which filters on them.
      wclMessageQueue Q = Queue;
      while (true)
      {
        wclSentMessage Sent;
        lock (Q)
        {
          while (Q.Sent.Count == 0 && Q.Posted.Count == 0 && !Q.Quit)
            Monitor.Wait(Q);

          if (Q.Sent.Count == 0)
          {
            if (Q.Posted.Count > 0)
            {
              lpMsg = Q.Posted.Dequeue();
              return true;
            }

            Q.Quit = false;
            lpMsg = new MSG();
            lpMsg.message = WM_QUIT;
            lpMsg.wParam = new IntPtr(Q.ExitCode);
            return false;
          }
          Sent = Q.Sent.Dequeue();
        }

        Sent.Result = DispatchMessage(ref Sent.Msg);
        Sent.Done.Set();
      }
    }

    /// <summary>
    /// The stand-in has no keyboard, so there is never a character message to make.
    /// </summary>
    public static Boolean TranslateMessage(ref MSG lpMsg)
    {
      return false;
    }

    public static IntPtr DispatchMessage(ref MSG lpmsg)
    {
      wclWindow Wnd = wclWinAPI.GetObject<wclWindow>(lpmsg.hwnd);
      if (Wnd == null)
        return IntPtr.Zero;
      return CallWindowProc(Wnd, lpmsg);
    }

    public static void PostQuitMessage(Int32 nExitCode)
    {
      wclMessageQueue Q = Queue;
      lock (Q)
      {
        Q.Quit = true;
        Q.ExitCode = nExitCode;
        Monitor.PulseAll(Q);
      }
    }

    /// <summary>
    /// The stand-in notifies windows of device interfaces only: of every class with
    /// DEVICE_NOTIFY_ALL_INTERFACE_CLASSES, else of the filter's class.
    /// </summary>
    public static IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr NotificationFilter, UInt32 Flags)
    {
      // A service handle as recipient is refused here, as is any filter that is not a device
      // interface; Windows accepts both.
      if ((Flags & DEVICE_NOTIFY_SERVICE_HANDLE) != 0 || wclWinAPI.GetObject<wclWindow>(hRecipient) == null ||
          NotificationFilter == IntPtr.Zero)
      {
        return IntPtr.Zero;
      }

      DEV_BROADCAST_HDR Hdr = Marshal.PtrToStructure<DEV_BROADCAST_HDR>(NotificationFilter);
      if (Hdr.dbch_devicetype != DBT_DEVTYP_DEVICEINTERFACE)
        return IntPtr.Zero;

      wclDeviceNotification Notify = new wclDeviceNotification();
      Notify.Window = hRecipient;
      Notify.AllClasses = (Flags & DEVICE_NOTIFY_ALL_INTERFACE_CLASSES) != 0;
      Notify.InterfaceClass = Marshal.PtrToStructure<DEV_BROADCAST_DEVICEINTERFACE>(NotificationFilter).dbcc_classguid;
      return wclWinAPI.AddObject(Notify);
    }

    public static Boolean UnregisterDeviceNotification(IntPtr Handle)
    {
      return wclWinAPI.RemoveObject<wclDeviceNotification>(Handle) != null;
    }

    /// <summary>
    /// Sends WM_DEVICECHANGE with a DEV_BROADCAST_DEVICEINTERFACE to every window registered for
    /// the interface class.
    /// </summary>
    internal static void SendDeviceChange(UInt32 Event, Guid InterfaceClass, String SymbolicLink)
    {
      DEV_BROADCAST_DEVICEINTERFACE Dev = new DEV_BROADCAST_DEVICEINTERFACE();
      Dev.dbcc_size = (UInt32)Marshal.SizeOf(Dev);
      Dev.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
      Dev.dbcc_classguid = InterfaceClass;
      Dev.dbcc_name = SymbolicLink;

      IntPtr Prm = Marshal.AllocHGlobal((Int32)Dev.dbcc_size);
      Marshal.StructureToPtr(Dev, Prm, false);
      foreach (wclDeviceNotification Notify in wclWinAPI.Objects<wclDeviceNotification>())
      {
        if (Notify.AllClasses || Notify.InterfaceClass == InterfaceClass)
          SendMessage(Notify.Window, WM_DEVICECHANGE, new IntPtr(Event), Prm);
      }
      Marshal.FreeHGlobal(Prm);
    }
  }
}
