// Stand-in for the parts of kernel32 and of the DLL loader that wclCommon calls, and for the
// suspend/resume notification exports of Powrprof.dll. Windows is not on this machine: kernel
// objects are .NET wait handles behind handle values of the stand-in's own, a thread's APC queue
// runs in its alertable waits, and a .NET WaitHandle's own native handle can be waited on too.
// Powrprof's exports are native function pointers, handed out by GetProcAddress as on Windows.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace wclCommon
{
  public static unsafe class wclWinAPI
  {
    public const UInt32 INFINITE = 0xFFFFFFFF;
    public const UInt32 WAIT_OBJECT_0 = 0x00000000;
    public const UInt32 WAIT_ABANDONED_0 = 0x00000080;
    public const UInt32 WAIT_TIMEOUT = 0x00000102;
    public const UInt32 WAIT_FAILED = 0xFFFFFFFF;
    public const UInt32 DUPLICATE_SAME_ACCESS = 0x00000002;
    public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

    private const UInt32 ERROR_INVALID_HANDLE = 6;
    private const UInt32 ERROR_INVALID_PARAMETER = 87;
    private const UInt32 DEVICE_NOTIFY_CALLBACK = 2;

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void PAPCFUNC(UIntPtr dwParam);

    private class wclMutex
    {
      public String Name;
      public Mutex Mutex;
      public Int32 Handles;
    }

    private class wclApcThread
    {
      public Queue<KeyValuePair<PAPCFUNC, UIntPtr>> Apcs = new Queue<KeyValuePair<PAPCFUNC, UIntPtr>>();
      public ManualResetEvent Signal = new ManualResetEvent(false);
    }

    private class wclNativeWaitHandle : WaitHandle
    {
      public wclNativeWaitHandle(IntPtr Handle)
      {
        SafeWaitHandle = new SafeWaitHandle(Handle, false);
      }
    }

    private class wclPowerRegistration
    {
      public IntPtr Callback;
      public IntPtr Context;
    }

    private static readonly Dictionary<IntPtr, Object> FObjects = new Dictionary<IntPtr, Object>();
    private static Int64 FNextHandle = 0x7E000000;
    private static readonly Dictionary<String, wclMutex> FMutexes = new Dictionary<String, wclMutex>();
    private static readonly Object FPowrprof = new Object();

    [ThreadStatic]
    private static wclApcThread FApcThread;

    /*
     * The stand-in's handle table, shared by its other parts.
     */

    internal static IntPtr AddObject(Object Obj)
    {
      lock (FObjects)
      {
        FNextHandle += 4;
        IntPtr Handle = new IntPtr(FNextHandle);
        FObjects.Add(Handle, Obj);
        return Handle;
      }
    }

    internal static T GetObject<T>(IntPtr Handle) where T : class
    {
      lock (FObjects)
      {
        Object Obj;
        return FObjects.TryGetValue(Handle, out Obj) ? Obj as T : null;
      }
    }

    internal static T RemoveObject<T>(IntPtr Handle) where T : class
    {
      lock (FObjects)
      {
        T Obj = GetObject<T>(Handle);
        if (Obj != null)
          FObjects.Remove(Handle);
        return Obj;
      }
    }

    internal static List<T> Objects<T>() where T : class
    {
      List<T> Res = new List<T>();
      lock (FObjects)
      {
        foreach (Object Obj in FObjects.Values)
        {
          if (Obj is T)
            Res.Add((T)Obj);
        }
      }
      return Res;
    }

    /*
     * APCs and waits.
     */

    private static wclApcThread ApcThread
    {
      get
      {
        if (FApcThread == null)
          FApcThread = new wclApcThread();
        return FApcThread;
      }
    }

    private static Boolean RunApcs(wclApcThread Thread)
    {
      Boolean Ran = false;
      while (true)
      {
        KeyValuePair<PAPCFUNC, UIntPtr> Apc;
        lock (Thread.Apcs)
        {
          if (Thread.Apcs.Count == 0)
            return Ran;
          Apc = Thread.Apcs.Dequeue();
        }
        Apc.Key(Apc.Value);
        Ran = true;
      }
    }

    private static WaitHandle ToWaitHandle(IntPtr Handle)
    {
      Object Obj = GetObject<Object>(Handle);
      if (Obj is wclMutex)
        return ((wclMutex)Obj).Mutex;
      if (Obj is EventWaitHandle)
        return (WaitHandle)Obj;
      if (Obj == null && Handle != IntPtr.Zero && Handle != INVALID_HANDLE_VALUE)
        return new wclNativeWaitHandle(Handle);
      return null;
    }

    private static UInt32 Wait(IntPtr[] Handles, UInt32 Count, UInt32 Milliseconds, Boolean Alertable)
    {
      if (Handles == null || Count > Handles.Length)
        return WAIT_FAILED;

      WaitHandle[] Waits = new WaitHandle[Count + (Alertable ? 1 : 0)];
      for (Int32 i = 0; i < Count; i++)
      {
        Waits[i] = ToWaitHandle(Handles[i]);
        if (Waits[i] == null)
          return WAIT_FAILED;
      }

      wclApcThread Thread = Alertable ? ApcThread : null;
      if (Alertable)
        Waits[Count] = Thread.Signal;
      else if (Count == 0)
      {
        System.Threading.Thread.Sleep(Milliseconds == INFINITE ? Timeout.Infinite : (Int32)Math.Min(Milliseconds, Int32.MaxValue));
        return WAIT_TIMEOUT;
      }

      Int64 End = Environment.TickCount64 + Milliseconds;
      while (true)
      {
        // APCs queued before the wait, or while it waited, run now and end the wait.
        if (Alertable)
        {
          Thread.Signal.Reset();
          if (RunApcs(Thread))
            return wclErrors.WAIT_IO_COMPLETION;
        }

        Int32 Time = Timeout.Infinite;
        if (Milliseconds != INFINITE)
          Time = (Int32)Math.Max(0, Math.Min(End - Environment.TickCount64, Int32.MaxValue));

        Int32 Res;
        try
        {
          Res = WaitHandle.WaitAny(Waits, Time);
        }
        catch (AbandonedMutexException E)
        {
          return WAIT_ABANDONED_0 + (UInt32)E.MutexIndex;
        }
        catch (Exception)
        {
          return WAIT_FAILED;
        }

        if (Res == WaitHandle.WaitTimeout)
          return WAIT_TIMEOUT;
        if (Res < Count)
          return WAIT_OBJECT_0 + (UInt32)Res;
      }
    }

    public static UInt32 WaitForSingleObject(IntPtr hHandle, UInt32 dwMilliseconds)
    {
      return Wait(new IntPtr[] { hHandle }, 1, dwMilliseconds, false);
    }

    public static UInt32 WaitForSingleObjectEx(IntPtr hHandle, UInt32 dwMilliseconds, Boolean bAlertable)
    {
      return Wait(new IntPtr[] { hHandle }, 1, dwMilliseconds, bAlertable);
    }

    /// <summary>
    /// The stand-in waits for any one of the handles; its callers never wait for all of them.
    /// </summary>
    public static UInt32 WaitForMultipleObjects(UInt32 nCount, IntPtr[] lpHandles, Boolean bWaitAll, UInt32 dwMilliseconds)
    {
      return Wait(lpHandles, nCount, dwMilliseconds, false);
    }

    public static UInt32 WaitForMultipleObjectsEx(UInt32 nCount, IntPtr[] lpHandles, Boolean bWaitAll, UInt32 dwMilliseconds,
      Boolean bAlertable)
    {
      return Wait(lpHandles, nCount, dwMilliseconds, bAlertable);
    }

    public static UInt32 SleepEx(UInt32 dwMilliseconds, Boolean bAlertable)
    {
      if (Wait(new IntPtr[0], 0, dwMilliseconds, bAlertable) == wclErrors.WAIT_IO_COMPLETION)
        return wclErrors.WAIT_IO_COMPLETION;
      return 0;
    }

    public static UInt32 QueueUserAPC(PAPCFUNC pfnAPC, IntPtr hThread, UIntPtr dwData)
    {
      wclApcThread Thread = GetObject<wclApcThread>(hThread);
      if (Thread == null || pfnAPC == null)
        return 0;

      lock (Thread.Apcs)
      {
        Thread.Apcs.Enqueue(new KeyValuePair<PAPCFUNC, UIntPtr>(pfnAPC, dwData));
      }
      Thread.Signal.Set();
      return 1;
    }

    /*
     * Kernel objects.
     */

    public static IntPtr GetCurrentProcess()
    {
      return new IntPtr(-1);
    }

    public static IntPtr GetCurrentThread()
    {
      return new IntPtr(-2);
    }

    /// <summary>
    /// The stand-in duplicates the current thread's pseudo handle only, into a real handle that
    /// other threads pass to QueueUserAPC.
    /// </summary>
    public static Boolean DuplicateHandle(IntPtr hSourceProcessHandle, IntPtr hSourceHandle, IntPtr hTargetProcessHandle,
      out IntPtr lpTargetHandle, UInt32 dwDesiredAccess, Boolean bInheritHandle, UInt32 dwOptions)
    {
      lpTargetHandle = IntPtr.Zero;
      if (hSourceProcessHandle != GetCurrentProcess() || hTargetProcessHandle != GetCurrentProcess() ||
          hSourceHandle != GetCurrentThread())
      {
        return false;
      }

      lpTargetHandle = AddObject(ApcThread);
      return true;
    }

    /// <summary>
    /// lpName is ignored, so two events with one name are separate here. On Windows the second call
    /// opens the first event.
    /// </summary>
    public static IntPtr CreateEvent(IntPtr lpEventAttributes, Boolean bManualReset, Boolean bInitialState, String lpName)
    {
      return AddObject(new EventWaitHandle(bInitialState, bManualReset ? EventResetMode.ManualReset : EventResetMode.AutoReset));
    }

    public static Boolean SetEvent(IntPtr hEvent)
    {
      EventWaitHandle Event = GetObject<EventWaitHandle>(hEvent);
      return Event != null && Event.Set();
    }

    /// <summary>
    /// Every handle opened under one name refers to the same mutex; ownership is asked for only
    /// when the mutex is new.
    /// </summary>
    public static IntPtr CreateMutex(IntPtr lpMutexAttributes, Boolean bInitialOwner, String lpName)
    {
      wclMutex Mtx;
      lock (FMutexes)
      {
        if (lpName == null || !FMutexes.TryGetValue(lpName, out Mtx))
        {
          Mtx = new wclMutex();
          Mtx.Name = lpName;
          Mtx.Mutex = new Mutex(bInitialOwner);
          if (lpName != null)
            FMutexes.Add(lpName, Mtx);
        }
        Mtx.Handles++;
      }
      return AddObject(Mtx);
    }

    public static Boolean ReleaseMutex(IntPtr hMutex)
    {
      wclMutex Mtx = GetObject<wclMutex>(hMutex);
      if (Mtx == null)
        return false;

      try
      {
        Mtx.Mutex.ReleaseMutex();
        return true;
      }
      catch (ApplicationException)
      {
        return false;
      }
    }

    public static Boolean CloseHandle(IntPtr hObject)
    {
      Object Obj;
      lock (FObjects)
      {
        if (!FObjects.TryGetValue(hObject, out Obj) || !(Obj is wclMutex || Obj is EventWaitHandle || Obj is wclApcThread))
          return false;
        FObjects.Remove(hObject);
      }

      if (Obj is EventWaitHandle)
        ((EventWaitHandle)Obj).Dispose();
      else if (Obj is wclMutex)
      {
        wclMutex Mtx = (wclMutex)Obj;
        lock (FMutexes)
        {
          Mtx.Handles--;
          if (Mtx.Handles == 0)
          {
            if (Mtx.Name != null)
              FMutexes.Remove(Mtx.Name);
            Mtx.Mutex.Dispose();
          }
        }
      }
      return true;
    }

    public static void ZeroMemory(IntPtr Destination, Int32 Length)
    {
      new Span<Byte>((void*)Destination, Length).Clear();
    }

    /*
     * The DLL loader: the stand-in serves Powrprof.dll alone.
     */

    public static IntPtr LoadLibrary(String lpFileName)
    {
      if (!String.Equals(lpFileName, "Powrprof.dll", StringComparison.OrdinalIgnoreCase))
        return IntPtr.Zero;
      // Each load gives a new handle here. Windows returns the same module handle again and counts
      // the loads.
      return AddObject(FPowrprof);
    }

    public static Boolean FreeLibrary(IntPtr hModule)
    {
      return RemoveObject<Object>(hModule) == FPowrprof;
    }

    public static Delegate GetProcAddress(IntPtr hModule, String lpProcName, Type DelegateType)
    {
      if (GetObject<Object>(hModule) != FPowrprof)
        return null;

      IntPtr Proc;
      if (lpProcName == "PowerRegisterSuspendResumeNotification")
        Proc = (IntPtr)(delegate* unmanaged[Stdcall]<UInt32, IntPtr, IntPtr*, UInt32>)&PowerRegisterSuspendResumeNotification;
      else if (lpProcName == "PowerUnregisterSuspendResumeNotification")
        Proc = (IntPtr)(delegate* unmanaged[Stdcall]<IntPtr, UInt32>)&PowerUnregisterSuspendResumeNotification;
      else
        return null;

      return Marshal.GetDelegateForFunctionPointer(Proc, DelegateType);
    }

    /// <summary>
    /// Recipient points at a DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS: the callback, then its context.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
    private static UInt32 PowerRegisterSuspendResumeNotification(UInt32 Flags, IntPtr Recipient, IntPtr* RegistrationHandle)
    {
      // Only DEVICE_NOTIFY_CALLBACK is accepted here; Windows also takes
      // DEVICE_NOTIFY_WINDOW_HANDLE with a window as recipient.
      if (Flags != DEVICE_NOTIFY_CALLBACK || Recipient == IntPtr.Zero || RegistrationHandle == null)
        return ERROR_INVALID_PARAMETER;

      wclPowerRegistration Reg = new wclPowerRegistration();
      Reg.Callback = Marshal.ReadIntPtr(Recipient);
      Reg.Context = Marshal.ReadIntPtr(Recipient, IntPtr.Size);
      *RegistrationHandle = AddObject(Reg);
      return 0;
    }

    [UnmanagedCallersOnly(CallConvs = new Type[] { typeof(CallConvStdcall) })]
    private static UInt32 PowerUnregisterSuspendResumeNotification(IntPtr RegistrationHandle)
    {
      return RemoveObject<wclPowerRegistration>(RegistrationHandle) != null ? 0 : ERROR_INVALID_HANDLE;
    }

    /// <summary>
    /// Calls every registered suspend/resume callback with a power broadcast code (PBT_*).
    /// </summary>
    internal static void PowerBroadcast(UInt32 Type)
    {
      foreach (wclPowerRegistration Reg in Objects<wclPowerRegistration>())
        ((delegate* unmanaged[Stdcall]<IntPtr, UInt32, IntPtr, UInt32>)Reg.Callback)(Reg.Context, Type, IntPtr.Zero);
    }
  }
}
