// The Windows stand-in's own controls, for tests and tries only: they do what the hardware and the
// power manager do on Windows. A device plugged in or removed reaches every window registered for
// device notifications as WM_DEVICECHANGE; a power event reaches every registered suspend/resume
// callback.
using System;

namespace wclCommon
{
  public static class wclStandIn
  {
    private const UInt32 DBT_DEVICEARRIVAL = 0x8000;
    private const UInt32 DBT_DEVICEREMOVECOMPLETE = 0x8004;

    private static String SymbolicLink(wclSetupApi.wclDevice Dev)
    {
      return @"\\?\" + Dev.Instance.Replace('\\', '#') + "#" + Dev.InterfaceClass.ToString("B");
    }

    public static void PlugDevice(Guid InterfaceClass, Guid DeviceClass, String Instance)
    {
      wclSetupApi.wclDevice Dev = new wclSetupApi.wclDevice();
      Dev.InterfaceClass = InterfaceClass;
      Dev.DeviceClass = DeviceClass;
      Dev.Instance = Instance;
      Dev.Present = true;
      lock (wclSetupApi.Devices)
      {
        Dev.DevInst = (UInt32)wclSetupApi.Devices.Count + 1;
        wclSetupApi.Devices.Add(Dev);
      }
      wclUser32.SendDeviceChange(DBT_DEVICEARRIVAL, InterfaceClass, SymbolicLink(Dev));
    }

    public static void RemoveDevice(String Instance)
    {
      wclSetupApi.wclDevice Removed = null;
      lock (wclSetupApi.Devices)
      {
        foreach (wclSetupApi.wclDevice Dev in wclSetupApi.Devices)
        {
          if (Dev.Present && Dev.Instance == Instance)
          {
            Dev.Present = false;
            Removed = Dev;
            break;
          }
        }
      }

      if (Removed != null)
        wclUser32.SendDeviceChange(DBT_DEVICEREMOVECOMPLETE, Removed.InterfaceClass, SymbolicLink(Removed));
    }

    /// <summary>
    /// Event is a power broadcast code: PBT_APMSUSPEND (4), PBT_APMRESUMESUSPEND (7),
    /// PBT_APMRESUMEAUTOMATIC (18) and so on.
    /// </summary>
    public static void PowerBroadcast(UInt32 Event)
    {
      wclWinAPI.PowerBroadcast(Event);
    }
  }
}
