/*
 * Keeps one reference-counted broadcaster per process that turns device-interface arrivals and
 * removals and power suspend/resume events into messages posted to every subscribed receiver. Its
 * constructor starts a thread that creates a hidden subclassed window, registers for device
 * notifications, signals an event and pumps messages. The constructor waits on that event, reads
 * the thread's error code, then registers for power notifications. On Windows IoT the cfgmgr32
 * callback re-sends its data as WM_DEVICECHANGE to that window, so both notification paths end in
 * WndProc. The static methods share the instance and RefCnt under a named mutex; the first
 * subscriber creates it and the call that drops RefCnt to zero disposes it.
 */
namespace wclCommon
{
  using System;
  using System.Collections.Generic;
  using System.Runtime.InteropServices ;
  using System.Threading;
  using System.Text;
  using Microsoft.Win32;

  /// <summary>
  /// An instance owns the worker thread, its window, the native registrations and the receiver
  /// list; the static methods keep at most one instance in Broadcaster.
  /// </summary>
  public class wclMessageBroadcaster: IDisposable
  {
    /// <summary>
    /// Passed by reference to PowerRegisterSuspendResumeNotification; Callback is marshaled as a
    /// native function pointer, so the delegate must stay reachable while the registration lasts,
    /// which is why the same delegate is also stored in FPowerCallback.
    /// </summary>
    private struct DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS 
	{
	  [MarshalAs(UnmanagedType.FunctionPtr)]
      public PDEVICE_NOTIFY_CALLBACK_ROUTINE Callback;
		
	  [MarshalAs(UnmanagedType.SysInt)]
      public IntPtr Context;
    }

    /// <summary>
    /// StdCall signature of the power callback; wclPowerStateChangedCallback matches it and always
    /// returns 0.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    [return: MarshalAs(UnmanagedType.U4)]
    private delegate uint PDEVICE_NOTIFY_CALLBACK_ROUTINE (
      [In, MarshalAs (UnmanagedType.SysInt)] IntPtr Context,
      [In, MarshalAs (UnmanagedType.U4)] uint Type,
      [In, MarshalAs (UnmanagedType.SysInt)] IntPtr Setting
    );
	
    /// <summary>
    /// Both power entry points are bound at run time through GetProcAddress, so a Powrprof.dll
    /// without them leaves the broadcaster running with device messages only.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    [return: MarshalAs(UnmanagedType.U4)]
    private delegate uint PPowerRegisterSuspendResumeNotification(
      [In, MarshalAs(UnmanagedType.U4)] uint Flags,
      [In] ref DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS Recipient,
      [In, Out, MarshalAs(UnmanagedType.SysInt)] ref IntPtr RegistrationHandle
    );
	
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    [return: MarshalAs(UnmanagedType.U4)]
    private delegate uint PPowerUnregisterSuspendResumeNotification(
        [In, MarshalAs(UnmanagedType.SysInt)] IntPtr RegistrationHandle);

    //Power API
    private const uint DEVICE_NOTIFY_CALLBACK = 2;
		
    //Synchronization mutex name
	private const string WCL_MESSAGE_BROADCASTER_MUTEX = "WCL_MESSAGE_BROADCASTER_MUTEX";

    //power management
    private PPowerRegisterSuspendResumeNotification _PowerRegisterSuspendResumeNotification ;
    private PPowerUnregisterSuspendResumeNotification _PowerUnregisterSuspendResumeNotification ;

    /// <summary>
    /// Reports ERROR_CALL_NOT_IMPLEMENTED instead of calling through a null delegate when the entry
    /// point was never bound or was cleared by UnregisterPowerChanges; the unregister wrapper below
    /// uses the same guard.
    /// </summary>
    private uint PowerRegisterSuspendResumeNotification(uint Flags, ref DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS Recipient, ref IntPtr RegistrationHandle) 
    {
        if (_PowerRegisterSuspendResumeNotification != null)
		    return _PowerRegisterSuspendResumeNotification(Flags, ref Recipient, ref RegistrationHandle);

	    return wclGlobals.ERROR_CALL_NOT_IMPLEMENTED;
    }
    private uint PowerUnregisterSuspendResumeNotification(IntPtr RegistrationHandle)
    {
        if (_PowerUnregisterSuspendResumeNotification != null)
		    return _PowerUnregisterSuspendResumeNotification(RegistrationHandle);

	    return wclGlobals.ERROR_CALL_NOT_IMPLEMENTED;
    }
    	
    /// <summary>
    /// Called natively for each suspend/resume event, with Type passed unchanged into the message;
    /// it goes through the static Broadcast, so it takes the mutex and a RefCnt hold like any other
    /// caller, and Release runs once Broadcast has returned.
    /// </summary>
    private uint wclPowerStateChangedCallback(IntPtr Context, uint Type, IntPtr Setting) 
    {
      wclMessage lMsg = new wclPowerStateChangeMessage(Type);
      Broadcast(lMsg);
      lMsg.Release();
      return 0;
    }

    /// <summary>
    /// cfgmgr32 callback used on Windows IoT. Context is the window handle ThreadProc passed at
    /// registration, so arrivals and removals are rebuilt as a DEV_BROADCAST_DEVICEINTERFACE and
    /// sent as WM_DEVICECHANGE, letting WndProc treat both platforms alike. Other actions are
    /// ignored, and 0 is returned in every case.
    /// </summary>
    private uint DeviceChangeNotification(IntPtr hNotify, IntPtr Context, wclCfgMgr.CM_NOTIFY_ACTION Action, IntPtr pEventData, uint EventDataSize)
    {
      if (Action == wclCfgMgr.CM_NOTIFY_ACTION.CM_NOTIFY_ACTION_DEVICEINTERFACEARRIVAL || 
          Action == wclCfgMgr.CM_NOTIFY_ACTION.CM_NOTIFY_ACTION_DEVICEINTERFACEREMOVAL)
      {
        IntPtr lParam;
        // This value travels in the wParam slot of SendMessage; arrival maps to DBT_DEVICEARRIVAL
        // and removal to DBT_DEVICEREMOVECOMPLETE, the two codes WndProc checks for.
        if (Action == wclCfgMgr.CM_NOTIFY_ACTION.CM_NOTIFY_ACTION_DEVICEINTERFACEARRIVAL)
      	  lParam = new IntPtr(/*DBT_DEVICEARRIVAL*/ 0x8000);
        else
      	  lParam = new IntPtr(/*DBT_DEVICEREMOVECOMPLETE*/ 0x8004);

        wclCfgMgr.CM_NOTIFY_EVENT_DATA lEvData = new wclCfgMgr.CM_NOTIFY_EVENT_DATA(pEventData, EventDataSize);

        // The buffer is sized by the managed struct layout and dbcc_size gets the same value, so
        // WndProc reads back exactly what StructureToPtr wrote.
        uint lEvDataLen = (uint) Marshal.SizeOf(typeof(wclUser32.DEV_BROADCAST_DEVICEINTERFACE));
        IntPtr lPrm = wclHelpers.AllocHGlobal((int) lEvDataLen);
        // If the allocation fails, the event is dropped without a message.
        if (lPrm != IntPtr.Zero)
        {
          wclUser32.DEV_BROADCAST_DEVICEINTERFACE lPrmEv = new wclUser32.DEV_BROADCAST_DEVICEINTERFACE();
          lPrmEv.dbcc_size = lEvDataLen;
          lPrmEv.dbcc_devicetype = /*DBT_DEVTYP_DEVICEINTERFACE*/ 5;
          lPrmEv.dbcc_classguid = lEvData.ClassGuid;
          lPrmEv.dbcc_name = lEvData.SymbolicLink;
          Marshal.StructureToPtr(lPrmEv, lPrm, false);

          // SendMessage blocks until WndProc has handled the message on the worker thread, so the
          // buffer can be freed right after it returns.
          wclUser32.SendMessage(Context, wclUser32.WM_DEVICECHANGE, lParam, lPrm);

          Marshal.FreeHGlobal(lPrm);
        }
      }

      return 0;
    }

    /// <summary>
    /// Frees cfgmgr32 if loaded and clears the callback and every cfgmgr entry point. The
    /// constructor calls it to start cleared, ThreadProc calls it when registration fails, and the
    /// WM_DESTROY work item calls it after CM_Unregister_Notification has returned, so the library
    /// is not unloaded under a live registration.
    /// </summary>
    private void InitCfgMgrPointers()
    {
      if (FCfgMgrDll != IntPtr.Zero)
      {
        wclWinAPI.FreeLibrary(FCfgMgrDll);
        FCfgMgrDll = IntPtr.Zero;
      }

      FCb = null;
      FCM_Register_Notification = null;
      FCM_Unregister_Notification = null;
      FCM_Locate_DevNode = null;
      FCM_Get_DevNode_Property = null;
    }

    /// <summary>
    /// Runs from the constructor once the worker thread reports success; if already loaded it does
    /// nothing. If either entry point is missing or registration returns nonzero,
    /// UnregisterPowerChanges unloads the library again, calling the unregister entry point only
    /// when FPowerReg is nonzero.
    /// </summary>
    private void RegisterPowerChanges()
    {
      //load library if not loaded yet
      if (FPowerDll == IntPtr.Zero)
      {
        FPowerDll = wclWinAPI.LoadLibrary("Powrprof.dll");
        if (FPowerDll != IntPtr.Zero)
        {
          //load needed procedures
      	  _PowerRegisterSuspendResumeNotification = (PPowerRegisterSuspendResumeNotification) wclWinAPI.GetProcAddress(FPowerDll, "PowerRegisterSuspendResumeNotification", typeof(PPowerRegisterSuspendResumeNotification));
      	  _PowerUnregisterSuspendResumeNotification = (PPowerUnregisterSuspendResumeNotification) wclWinAPI.GetProcAddress(FPowerDll, "PowerUnregisterSuspendResumeNotification", typeof(PPowerUnregisterSuspendResumeNotification));

      	  if (_PowerUnregisterSuspendResumeNotification == null ||
              _PowerRegisterSuspendResumeNotification == null)
          {
      	    UnregisterPowerChanges();
            return;
          }

          // Stored in a field before registering so the delegate stays reachable while the native
          // side holds its function pointer; a local alone could be collected.
          FPowerCallback = wclPowerStateChangedCallback;
          DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS lSub = new DEVICE_NOTIFY_SUBSCRIBE_PARAMETERS();
          lSub.Callback = FPowerCallback;
          lSub.Context = IntPtr.Zero;
          // DEVICE_NOTIFY_CALLBACK selects the callback form of the subscription; the handle
          // written to FPowerReg is what UnregisterPowerChanges later passes back.
          uint lRes = PowerRegisterSuspendResumeNotification(DEVICE_NOTIFY_CALLBACK, ref lSub, ref FPowerReg);
          if (lRes != 0) 
           UnregisterPowerChanges();
        }
      }
    }

    /// <summary>
    /// Called from RegisterPowerChanges on failure and from Dispose before the window and thread
    /// are closed. Unregistering comes before FreeLibrary because the unregister entry point lives
    /// in that library.
    /// </summary>
    private void UnregisterPowerChanges()
    {
        if (FPowerDll != IntPtr.Zero)
        {
            if (FPowerReg != IntPtr.Zero)
            {
                PowerUnregisterSuspendResumeNotification(FPowerReg);
                FPowerReg = IntPtr.Zero;
                FPowerCallback = null;
            }

            _PowerRegisterSuspendResumeNotification = null;
            _PowerUnregisterSuspendResumeNotification = null;

            wclWinAPI.FreeLibrary(FPowerDll);
            FPowerDll = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Finds the setup class of a device by its upper-case instance ID through SetupAPI: it lists
    /// devices exposing the interface class with DevName as the enumerator filter, walks them by
    /// index until SetupDiEnumDeviceInfo fails, and takes the ClassGuid of the first whose
    /// upper-cased instance ID equals DevName. Returns false with DevClass empty when the list
    /// can't be opened or nothing matches.
    /// </summary>
    private bool GetDevClassSetupApi(Guid IntfClass, string DevName, out Guid DevClass)
    {
      DevClass = Guid.Empty;
      IntPtr hDevInfo = wclSetupApi.SetupDiGetClassDevs(ref IntfClass, DevName, IntPtr.Zero,
        /*DIGCF_DEVICEINTERFACE | DIGCF_ALLCLASSES*/ 0x00000014);
      if (hDevInfo == wclWinAPI.INVALID_HANDLE_VALUE)
        return false;

      bool lRes = false ;
      wclSetupApi.SP_DEVINFO_DATA lDev = new wclSetupApi.SP_DEVINFO_DATA();
      // cbSize must hold the struct size before SetupDiEnumDeviceInfo is called, or the call
      // fails.
      lDev.cbSize = (UInt32) Marshal.SizeOf(typeof(wclSetupApi.SP_DEVINFO_DATA));

      uint lIdx = 0;
      while (wclSetupApi.SetupDiEnumDeviceInfo(hDevInfo, lIdx, ref lDev))
      {
        uint lCnt = 0;
        StringBuilder lName = new StringBuilder(255);

        if (wclSetupApi.SetupDiGetDeviceInstanceId(hDevInfo, ref lDev, lName, 255 * 2, ref lCnt))
        {
          // DevName arrives already upper-cased from WndProc, so only the enumerated ID needs
          // converting.
          if (lName.ToString().ToUpper() == DevName)
          {
            DevClass = lDev.ClassGuid;
            lRes = true;
            break;
          }
        }

        lIdx++;
      }

      // The list is destroyed once it was opened, whether or not a match was found.
      wclSetupApi.SetupDiDestroyDeviceInfoList(hDevInfo);
      return lRes;
    }

    /// <summary>
    /// Windows IoT counterpart of GetDevClassSetupApi using the cfgmgr entry points bound in
    /// ThreadProc. CM_LOCATE_DEVNODE_PHANTOM lets the lookup succeed for a device no longer
    /// present, as on removal. The class GUID is read into an unmanaged Guid-sized buffer and
    /// copied out only when both calls return ERROR_SUCCESS; the result reflects the last call
    /// made.
    /// </summary>
    private bool GetDevClassCfgMgrApi(string DevName, out Guid DevClass)
    {
      DevClass = Guid.Empty;
      // lSize goes in as the buffer size and comes back as the property size.
      uint lSize = (uint) Marshal.SizeOf(typeof(Guid));
      IntPtr lBuf = wclHelpers.AllocHGlobal((int) lSize);
      if (lBuf == IntPtr.Zero)
        return false;

      uint lInst;
      uint lRes = FCM_Locate_DevNode(out lInst, DevName, /*CM_LOCATE_DEVNODE_PHANTOM*/ 1);
      if (lRes == wclGlobals.ERROR_SUCCESS)
      {
        uint lPropType = 0;
        lRes = FCM_Get_DevNode_Property(lInst, ref wclCfgMgr.DEVPKEY_Device_ClassGuid, 
          ref lPropType, lBuf, ref lSize, 0);
        if (lRes == wclGlobals.ERROR_SUCCESS)
          DevClass = (Guid) Marshal.PtrToStructure(lBuf, typeof(Guid));
      }

      Marshal.FreeHGlobal(lBuf);
      return (lRes == wclGlobals.ERROR_SUCCESS);
    }

    /// <summary>
    /// Replacement window procedure installed by ThreadProc; it runs on the worker thread,
    /// including for messages sent from the cfgmgr callback. Handled messages return 0 and all
    /// others go to DefWindowProc.
    /// </summary>
    private IntPtr WndProc(
        IntPtr hwnd,
        uint uMsg,
        IntPtr wParam,
        IntPtr lParam)
    {
      // WM_CLOSE is posted by Dispose; destroying the window leads to WM_DESTROY, which ends the
      // message loop.
      switch (uMsg)
      {
        //if need to close
        case wclUser32.WM_CLOSE:
          //destroy window that will terminate thread
          wclUser32.wclDestroyWindow(FWnd);
          break;

        //upon destruction
        case wclUser32.WM_DESTROY:
          //unregister device change notification
          if (FDevNotify != IntPtr.Zero)
          {
            // FCfgMgrDll is nonzero here only while a cfgmgr registration is live, because
            // ThreadProc clears it on failure; otherwise the handle came from
            // RegisterDeviceNotification.
            if (FCfgMgrDll != IntPtr.Zero)
            {
              // A callback may be waiting in SendMessage for this thread, and
              // CM_Unregister_Notification waits for running callbacks, so another thread
              // unregisters. The waiting callback is released once this window is gone.
              IntPtr lNotify = FDevNotify;
              // lNotify is captured because FDevNotify is cleared right after queuing, before the
              // work item runs.
              ThreadPool.QueueUserWorkItem(delegate
              {
                FCM_Unregister_Notification(lNotify);
                InitCfgMgrPointers();
              });
            }
            else
              wclUser32.UnregisterDeviceNotification(FDevNotify);

            FDevNotify = IntPtr.Zero;
          }

          //restore procedure and reset pointers
          wclUser32.SetWindowLong(FWnd, wclUser32.GWL_WNDPROC, FOldWndProc);
          // The old procedure is restored before FWndProc is dropped, so the window never calls
          // through a delegate that is no longer held.
          FOldWndProc = IntPtr.Zero;
          FWndProc = null;

          FWnd = IntPtr.Zero;

          //post termination message to thread
          wclUser32.PostQuitMessage(0);
          break;

        //if device changed
        case wclUser32.WM_DEVICECHANGE:
          // Only arrivals and completed removals are handled; other WM_DEVICECHANGE codes return 0
          // without reaching DefWindowProc.
          if (wParam.ToInt32() == /*DBT_DEVICEARRIVAL*/ 0x8000 ||
              wParam.ToInt32() == /*DBT_DEVICEREMOVECOMPLETE*/ 0x8004)
          {
            wclUser32.DEV_BROADCAST_HDR lHdr = (wclUser32.DEV_BROADCAST_HDR) Marshal.PtrToStructure(lParam, typeof(wclUser32.DEV_BROADCAST_HDR));
            // The header is read first so that only device-interface broadcasts are reinterpreted
            // as the larger DEV_BROADCAST_DEVICEINTERFACE.
            if (lHdr.dbch_devicetype == /*DBT_DEVTYP_DEVICEINTERFACE*/ 5)
            {
              wclUser32.DEV_BROADCAST_DEVICEINTERFACE lDev = (wclUser32.DEV_BROADCAST_DEVICEINTERFACE) Marshal.PtrToStructure(lParam, typeof(wclUser32.DEV_BROADCAST_DEVICEINTERFACE));
              bool lConn = (wParam.ToInt32() == /*DBT_DEVICEARRIVAL*/ 0x8000);

              Guid lIface = lDev.dbcc_classguid;
              Guid lCls = Guid.Empty;

              string lDname = lDev.dbcc_name;
              if (lDname.Length > 4)
              {
                lDname = lDname.Substring(4, lDname.Length - 4);
                if (lDname.Length > /*Minimum size of a filename*/ 1)
                {
                  int lPos = lDname.LastIndexOf('#');
                  if (lPos > -1)
                  {
                    lDname = lDname.Substring(0, lPos);
                    lDname = lDname.Replace("#", "\\");
                    lDname = lDname.ToUpper();
                  }
                }
              }

              // The class lookup follows the same platform split as registration in ThreadProc;
              // when it fails, the event produces no message.
              bool lRet;
              if (wclOsVersion.IsWinIot)
                lRet = GetDevClassCfgMgrApi(lDname, out lCls);
              else
                lRet = GetDevClassSetupApi(lIface, lDname, out lCls);

              if (lRet)
              {
                // The message carries the interface class, the setup class, the instance ID and
                // whether the device arrived.
                wclMessage lMsg = new wclHardwareChangeMessage(lIface, lCls, lDname, lConn);
                Broadcast(lMsg);
                lMsg.Release();
              }
            }
          }
          break;

        default:
          return wclUser32.DefWindowProc(hwnd, uMsg, wParam, lParam);
      }

      return new IntPtr(0);
    }

    /// <summary>
    /// Body of the worker thread. Setup up to SetEvent leaves its result in FError for the waiting
    /// constructor; the message loop runs only after success and ends when GetMessage returns false
    /// after WM_QUIT. Creating the window on this thread means its messages, including those sent
    /// from the cfgmgr callback, are handled here.
    /// </summary>
    private void ThreadProc()
    {
    //create hidden window
      FWnd = wclUser32.wclCreateWindow("WindowForMessage");
      if (FWnd == IntPtr.Zero)
        FError = 0x00012004;
      else
      {
        //if win IoT core
        if (wclOsVersion.IsWinIot)
        {
          //load cfgmgr
          FCfgMgrDll = wclWinAPI.LoadLibrary("cfgmgr32.dll");
          // Registration is attempted only when all four entry points are found.
          if (FCfgMgrDll != IntPtr.Zero)
          {
            //load needed procedures
            FCM_Register_Notification = (wclCfgMgr.PCM_Register_Notification) wclWinAPI.GetProcAddress(FCfgMgrDll, "CM_Register_Notification", typeof(wclCfgMgr.PCM_Register_Notification));
            FCM_Unregister_Notification = (wclCfgMgr.PCM_Unregister_Notification) wclWinAPI.GetProcAddress(FCfgMgrDll, "CM_Unregister_Notification", typeof(wclCfgMgr.PCM_Unregister_Notification));
            FCM_Locate_DevNode = (wclCfgMgr.PCM_Locate_DevNode) wclWinAPI.GetProcAddress(FCfgMgrDll, "CM_Locate_DevNodeW", typeof(wclCfgMgr.PCM_Locate_DevNode));
            FCM_Get_DevNode_Property = (wclCfgMgr.PCM_Get_DevNode_Property) wclWinAPI.GetProcAddress(FCfgMgrDll, "CM_Get_DevNode_PropertyW", typeof(wclCfgMgr.PCM_Get_DevNode_Property));

            if (FCM_Register_Notification != null &&
                FCM_Unregister_Notification != null &&
                FCM_Locate_DevNode != null &&
                FCM_Get_DevNode_Property != null)
            {
              //register device notification 
              wclCfgMgr.CM_NOTIFY_FILTER lFlt = new wclCfgMgr.CM_NOTIFY_FILTER();
              lFlt.cbSize = (UInt32) Marshal.SizeOf(typeof(wclCfgMgr.CM_NOTIFY_FILTER));
              // The flag asks for every interface class, so no class GUID is set in the filter.
              lFlt.Flags = /*CM_NOTIFY_FILTER_FLAG_ALL_INTERFACE_CLASSES*/ 1;

              // Kept in FCb so the delegate outlives the native registration; FWnd is the context
              // DeviceChangeNotification receives.
              FCb = DeviceChangeNotification;

              uint lRes = FCM_Register_Notification(ref lFlt, FWnd, FCb, out FDevNotify);
              // A nonzero result clears the handle so the checks below treat it as failure.
              if (lRes != 0)
                FDevNotify = IntPtr.Zero;
            }

            // Any failure, including a missing entry point, unloads cfgmgr32 and clears the
            // pointers.
            if (FDevNotify == IntPtr.Zero)
              InitCfgMgrPointers();
          }
        }
        else
        { 
          //register device notification
          wclUser32.DEV_BROADCAST_DEVICEINTERFACE lFlt = new wclUser32.DEV_BROADCAST_DEVICEINTERFACE();
          lFlt.dbcc_size = (uint) Marshal.SizeOf(lFlt);
          lFlt.dbcc_devicetype = /*DBT_DEVTYP_DEVICEINTERFACE*/ 5;
          // The filter is copied to unmanaged memory for the call and freed as soon as it returns.
          IntPtr lPrm = wclHelpers.AllocHGlobal(Marshal.SizeOf(lFlt));
          if (lPrm == IntPtr.Zero)
            FError = 0x00010001;
          else
          {
            Marshal.StructureToPtr(lFlt, lPrm, false);
            FDevNotify = wclUser32.RegisterDeviceNotification(FWnd, lPrm,
              /*DEVICE_NOTIFY_WINDOW_HANDLE | DEVICE_NOTIFY_ALL_INTERFACE_CLASSES*/ 0x00000004);
            Marshal.FreeHGlobal(lPrm);
          }
        }

        // Without a device registration the window is destroyed and the thread reports failure;
        // otherwise the window is subclassed so WndProc handles its messages.
        if (FDevNotify == IntPtr.Zero)
        {
          wclUser32.wclDestroyWindow(FWnd);
          FWnd = IntPtr.Zero;
          FError = 0x00012005;
        }
        else
        { 
          //subclass it
          FWndProc = WndProc;
          FOldWndProc = wclUser32.SetWindowLong(FWnd, wclUser32.GWL_WNDPROC,
            Marshal.GetFunctionPointerForDelegate(FWndProc));
          FError = 0;
        }
      }

      // Wakes the constructor; FError must be final by now, since the constructor reads it right
      // after the wait.
      wclWinAPI.SetEvent(FThreadEvent);

      if (FError == 0)
      { 
        //process messages in cycle until WM_QUIT is posted
        wclUser32.MSG lMsg;
        while (wclUser32.GetMessage(out lMsg, IntPtr.Zero, 0, 0))
        {
          wclUser32.TranslateMessage(ref lMsg);
          wclUser32.DispatchMessage(ref lMsg);
        }
      }
    }

    /// <summary>
    /// Set at the end of Dispose so a second call does nothing.
    /// </summary>
    private bool FDisposed;
    //Power API
    private PDEVICE_NOTIFY_CALLBACK_ROUTINE FPowerCallback;

    //Receivers
    private List<wclMessageReceiver> FReceivers;
    /// <summary>
    /// Lock object for FReceivers; the static state uses the named mutex instead.
    /// </summary>
    private object FReceiversCS;
    //Resource handles
    //Power API
    private IntPtr FPowerDll, FPowerReg;

    //Device change API
    private IntPtr FCfgMgrDll;
    private wclCfgMgr.PCM_NOTIFY_CALLBACK FCb;
    private wclCfgMgr.PCM_Register_Notification FCM_Register_Notification;
    private wclCfgMgr.PCM_Unregister_Notification FCM_Unregister_Notification;
    private wclCfgMgr.PCM_Locate_DevNode FCM_Locate_DevNode;
    private wclCfgMgr.PCM_Get_DevNode_Property FCM_Get_DevNode_Property;

    /// <summary>
    /// Handle from either CM_Register_Notification or RegisterDeviceNotification; WM_DESTROY tells
    /// them apart by FCfgMgrDll.
    /// </summary>
    private IntPtr FDevNotify;

    //Broadcaster data
    private Thread FThread;
    /// <summary>
    /// Event that exists only during the constructor, to wait for ThreadProc's setup.
    /// </summary>
    private IntPtr FThreadEvent;

    private IntPtr FWnd, FOldWndProc;
    private wclUser32.WindowProc FWndProc;
    /// <summary>
    /// Zero on success, otherwise a nonzero code set by the constructor or ThreadProc and returned
    /// by CreateBroadcaster.
    /// </summary>
    private int FError;

    //Broadcaster list
    private static wclMessageBroadcaster Broadcaster = null;
    /// <summary>
    /// Count of subscribed receivers plus Broadcast and ProcessMessages calls in progress, changed
    /// only while the named mutex is held; the instance is disposed when it reaches zero.
    /// </summary>
    private static int RefCnt = 0;

    internal static wclMessageSynchronizationKind SyncMethod = wclMessageSynchronizationKind.skMessages;

    /// <summary>
    /// Any failure leaves a nonzero FError and no running thread; CreateBroadcaster returns that
    /// code to the caller.
    /// </summary>
    public wclMessageBroadcaster()
    {
      FDisposed = false;
      FReceivers = new List<wclMessageReceiver>();
      FReceiversCS = new Object();

      FCfgMgrDll = IntPtr.Zero;
      InitCfgMgrPointers();

      FDevNotify = IntPtr.Zero;

      FPowerDll = IntPtr.Zero;
      FPowerReg = IntPtr.Zero;
      FPowerCallback = null;
      FWndProc = null;
      FOldWndProc = IntPtr.Zero;
      
      //create event for synchronization
      FThreadEvent = wclWinAPI.CreateEvent(IntPtr.Zero, true, false, null);
      if (FThreadEvent == IntPtr.Zero)
      {
        FError = 0x00012002;
        return;
      }
      else
      {
        FError = 0;

        //create and run thread
        try
        {
          FThread = new Thread(ThreadProc);
        }
        catch
        {
          FThread = null;
        }

        if (FThread == null)
          FError = 0x00012003;
        else
        {
          FThread.Start();

          //wait until it is initialzied
          wclWinAPI.WaitForSingleObject(FThreadEvent, wclWinAPI.INFINITE);

          // On failure the thread has skipped its message loop, so Join returns without a
          // WM_CLOSE. Power registration failure does not set FError; the broadcaster then runs
          // with device messages only.
          if (FError != 0)
          {
            FThread.Join();
            FThread = null;
          }
          else
            RegisterPowerChanges();
        }
      }

      // The thread no longer uses the event after signaling it, so it is closed once construction
      // has passed the wait.
      wclWinAPI.CloseHandle(FThreadEvent);
      FThreadEvent = IntPtr.Zero;
    }

    ~wclMessageBroadcaster()
    {
      Dispose(false);
    }

    /// <summary>
    /// A receiver already in the list gives a nonzero code and leaves the list unchanged.
    /// </summary>
    private int InternalSubscribe(wclMessageReceiver Receiver)
    {
      lock (FReceiversCS)
      {
        //check if already have
        if (FReceivers.IndexOf(Receiver) > -1)
          return 0x00012000;

        FReceivers.Add(Receiver);
        return 0;
      }
    }

    /// <summary>
    /// A receiver not in the list gives a nonzero code.
    /// </summary>
    private int InternalUnsubscribe(wclMessageReceiver Receiver)
    {
      lock (FReceiversCS)
      {
        int lPos = FReceivers.IndexOf(Receiver);
        if (lPos == -1)
          return 0x00012001;

        FReceivers.RemoveAt(lPos);
        return 0;
      }
    }

    /// <summary>
    /// The instance is stored even when it failed, so the caller can dispose it through
    /// DeleteBroadcaster.
    /// </summary>
    private static int CreateBroadcaster()
    {
      Broadcaster = new wclMessageBroadcaster();
      return Broadcaster.FError;
    }

    private static void DeleteBroadcaster()
    {
      Broadcaster.Dispose();
      Broadcaster = null;
    }

    /// <summary>
    /// Each call opens the named mutex and waits on it, so only the first Subscribe creates the
    /// broadcaster and its thread; a failed creation is disposed at once. RefCnt counts the
    /// receiver only on success, and a failed add while RefCnt is 0, right after creation, tears
    /// the instance down again. First call: create, add, RefCnt 0 to 1.
    /// </summary>
    internal static int Subscribe(wclMessageReceiver Receiver) 
    {
        if (Receiver == null)
            return wclErrors.WCL_E_INVALID_ARGUMENT;

        IntPtr hMtx = wclHelpers.CreateMutex(WCL_MESSAGE_BROADCASTER_MUTEX, true, false);
        if (hMtx == IntPtr.Zero)
            return 0x00012006;

        int lErr = 0;
        wclWinAPI.WaitForSingleObject(hMtx, wclWinAPI.INFINITE);

        if (Broadcaster == null)
        {
            lErr = CreateBroadcaster();
            if (lErr != 0)
                DeleteBroadcaster();
        }

        if (lErr == 0)
        {
            lErr = Broadcaster.InternalSubscribe(Receiver);
            if (lErr == 0)
                RefCnt++;
            else if (RefCnt == 0)
            	DeleteBroadcaster();
        }

		wclWinAPI.ReleaseMutex(hMtx);
		wclWinAPI.CloseHandle(hMtx);

        return lErr;
    }

    /// <summary>
    /// The instance is disposed after the mutex is released, so the Join in Dispose doesn't hold
    /// the mutex while the worker thread may be waiting for it in Broadcast. With a live
    /// broadcaster but RefCnt at zero or below, RefCnt is set to 1 and a nonzero code returned
    /// without removing the receiver.
    /// </summary>
    internal static int Unsubscribe(wclMessageReceiver Receiver) 
    {
        if (Receiver == null)
            return wclErrors.WCL_E_INVALID_ARGUMENT;

        IntPtr hMtx = wclHelpers.CreateMutex(WCL_MESSAGE_BROADCASTER_MUTEX, true, false);
        if (hMtx == IntPtr.Zero)
            return 0x00012006;

        int lErr = 0;
        wclMessageBroadcaster lDel = null;
        wclWinAPI.WaitForSingleObject(hMtx, wclWinAPI.INFINITE);

        if (Broadcaster == null)
            lErr = 0x00012007;
        else
        {
            if (RefCnt <= 0)
            {
                RefCnt = 1;
                lErr = 0x00012008;
            }
            else
            {
                lErr = Broadcaster.InternalUnsubscribe(Receiver);
                if (lErr == 0)
                {
                    RefCnt--;
                    if (RefCnt == 0)
                    {
                        lDel = Broadcaster;
                        Broadcaster = null;
                    }
                }
            }
        }

		wclWinAPI.ReleaseMutex(hMtx);
		wclWinAPI.CloseHandle(hMtx);

        if (lDel != null)
            lDel.Dispose();

        return lErr;
    }

    /// <summary>
    /// Posts under the receiver lock, so Subscribe and Unsubscribe wait until every receiver has
    /// been handed the message.
    /// </summary>
    private void InternalBroadcast(wclMessage Message)
    {
      lock (FReceiversCS)
      {
        foreach (wclMessageReceiver lRcv in FReceivers)
            lRcv.Post(Message, false);
      }
    }

    /// <summary>
    /// Copies the list under the lock and calls ProcessMessages outside it, so a receiver can
    /// subscribe or unsubscribe during its processing without changing the list being walked.
    /// </summary>
    private void InternalProcessMessages()
    {
      List<wclMessageReceiver> lRcvs = new List<wclMessageReceiver>();
      lock (FReceiversCS)
      {
        foreach (wclMessageReceiver lRcv in FReceivers)
            lRcvs.Add(lRcv);
      }

      foreach (wclMessageReceiver lRcv in lRcvs)
        lRcv.ProcessMessages();

      lRcvs.Clear();
      lRcvs = null;
    }

    /// <summary>
    /// Power notifications are unregistered before the window is closed. From the finalizer, with
    /// Disposing false, only the thread and native registrations are handled and the receiver list
    /// is left alone.
    /// </summary>
    private void Dispose(bool Disposing)
    {
      if (FDisposed)
        return;
      
      //if thread is active
      if (FThread != null)
      {
        //unregister power change notification
      	UnregisterPowerChanges();

        //post termination request to thread
        wclUser32.PostMessage(FWnd, wclUser32.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);

        //wait for thread termination, unless a broadcast from the window procedure disposes: the
        //thread then ends by itself once WM_CLOSE is handled
        if (FThread != Thread.CurrentThread)
          FThread.Join();
        FThread = null;
      }

      if (Disposing)
      {
        FReceiversCS = null;

        FReceivers.Clear();
        FReceivers = null;
      }

      FDisposed = true;
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    //Broadcast message to subscribed receivers
    public static int Broadcast(wclMessage Message) 
    {
        if (Message == null)
            return wclErrors.WCL_E_INVALID_ARGUMENT;

        IntPtr hMtx = wclHelpers.CreateMutex(WCL_MESSAGE_BROADCASTER_MUTEX, true, false);
        if (hMtx == IntPtr.Zero)
            return 0x00012006;

        int lErr = 0;
        wclWinAPI.WaitForSingleObject(hMtx, wclWinAPI.INFINITE);

        // RefCnt is raised before the mutex is released, so an Unsubscribe during posting can't
        // dispose the instance, and the mutex is not held while receivers are posted to.
        if (Broadcaster == null)
            lErr = 0x00012007;
        else
            RefCnt++;
        wclWinAPI.ReleaseMutex(hMtx);

        if (lErr == 0)
        {
            //broadcast message
            Broadcaster.InternalBroadcast(Message);

            // The call that brings RefCnt to zero detaches the instance under the mutex and
            // disposes it after release. Example: one subscriber, then Unsubscribe during this
            // broadcast; RefCnt goes 1 to 2 here, 2 to 1 in Unsubscribe, 1 to 0 here, so this call
            // disposes.
            wclWinAPI.WaitForSingleObject(hMtx, wclWinAPI.INFINITE);

            wclMessageBroadcaster lDel = null;
            RefCnt--;
            if (RefCnt == 0)
            {
                lDel = Broadcaster;
                Broadcaster = null;
            }
            wclWinAPI.ReleaseMutex(hMtx);

            if (lDel != null)
                lDel.Dispose();
        }

		wclWinAPI.CloseHandle(hMtx);

        return lErr;
    }

    /// <summary>
    /// Same hold-and-release pattern as Broadcast, running each receiver's ProcessMessages on the
    /// calling thread; it returns 0 whether or not a broadcaster exists.
    /// </summary>
    public static int ProcessMessages() 
    {
        IntPtr hMtx = wclHelpers.CreateMutex(WCL_MESSAGE_BROADCASTER_MUTEX, true, false);
        if (hMtx == IntPtr.Zero)
            return 0x00012006;

        int lErr = 0x00012007;

        wclWinAPI.WaitForSingleObject(hMtx, wclWinAPI.INFINITE);

        if (Broadcaster != null)
        {
            RefCnt++;
            lErr = 0;
        }

        wclWinAPI.ReleaseMutex(hMtx);

        if (lErr == 0)
        {
            //process messages of subscribed receivers
            Broadcaster.InternalProcessMessages();

            wclWinAPI.WaitForSingleObject(hMtx, wclWinAPI.INFINITE);

            wclMessageBroadcaster lDel = null;
            RefCnt--;
            if (RefCnt == 0)
            {
                lDel = Broadcaster;
                Broadcaster = null;
            }
            wclWinAPI.ReleaseMutex(hMtx);

            if (lDel != null)
                lDel.Dispose();
        }

		wclWinAPI.CloseHandle(hMtx);

        return 0;
    }

    public static wclMessageSynchronizationKind GetSyncMethod() 
    {
        return SyncMethod;
    }

    /// <summary>
    /// Fails with a nonzero code while a broadcaster exists, so the kind can change only between
    /// the last release and the next Subscribe.
    /// </summary>
    public static int SetSyncMethod(wclMessageSynchronizationKind Kind) 
    {
        IntPtr hMtx = wclHelpers.CreateMutex(WCL_MESSAGE_BROADCASTER_MUTEX, true, false);
        if (hMtx == IntPtr.Zero)
            return 0x00012006;

        int lErr = 0;
        wclWinAPI.WaitForSingleObject(hMtx, wclWinAPI.INFINITE);

        if (Broadcaster != null)
            lErr = 0x00012009;
        else
            SyncMethod = Kind;

        wclWinAPI.ReleaseMutex(hMtx);

        wclWinAPI.CloseHandle(hMtx);

        return lErr;
    }
  }
}
