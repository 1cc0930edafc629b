// Stand-in for the parts of setupapi that wclCommon calls. Windows is not on this machine: device
// information lists are taken from the stand-in's own device list (see wclStandIn), where a removed
// device stays listed, as it does on Windows without DIGCF_PRESENT.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace wclCommon
{
  public static class wclSetupApi
  {
    private const UInt32 DIGCF_PRESENT = 0x00000002;
    private const UInt32 DIGCF_ALLCLASSES = 0x00000004;
    private const UInt32 DIGCF_DEVICEINTERFACE = 0x00000010;

    [StructLayout(LayoutKind.Sequential)]
    public struct SP_DEVINFO_DATA
    {
      public UInt32 cbSize;
      public Guid ClassGuid;
      public UInt32 DevInst;
      public IntPtr Reserved;
    }

    internal class wclDevice
    {
      public Guid InterfaceClass;
      public Guid DeviceClass;
      public String Instance;
      public UInt32 DevInst;
      public Boolean Present;
    }

    internal static readonly List<wclDevice> Devices = new List<wclDevice>();

    /// <summary>
    /// With DIGCF_DEVICEINTERFACE, as the callers ask, the Enumerator names one device instance.
    /// </summary>
    public static IntPtr SetupDiGetClassDevs(ref Guid ClassGuid, String Enumerator, IntPtr hwndParent, UInt32 Flags)
    {
      List<wclDevice> List = new List<wclDevice>();
      lock (Devices)
      {
        foreach (wclDevice Dev in Devices)
        {
          Guid Class = (Flags & DIGCF_DEVICEINTERFACE) != 0 ? Dev.InterfaceClass : Dev.DeviceClass;
          if (((Flags & DIGCF_PRESENT) == 0 || Dev.Present) &&
              ((Flags & DIGCF_ALLCLASSES) != 0 || Class == ClassGuid) &&
              (String.IsNullOrEmpty(Enumerator) || String.Equals(Dev.Instance, Enumerator, StringComparison.OrdinalIgnoreCase)))
          {
            List.Add(Dev);
          }
        }
      }
      return wclWinAPI.AddObject(List);
    }

    public static Boolean SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, UInt32 MemberIndex, ref SP_DEVINFO_DATA DeviceInfoData)
    {
      List<wclDevice> List = wclWinAPI.GetObject<List<wclDevice>>(DeviceInfoSet);
      if (List == null || DeviceInfoData.cbSize != Marshal.SizeOf(typeof(SP_DEVINFO_DATA)) || MemberIndex >= List.Count)
        return false;

      DeviceInfoData.ClassGuid = List[(Int32)MemberIndex].DeviceClass;
      DeviceInfoData.DevInst = List[(Int32)MemberIndex].DevInst;
      return true;
    }

    /// <summary>
    /// DeviceInstanceIdSize counts characters, the terminating null included.
    /// </summary>
    public static Boolean SetupDiGetDeviceInstanceId(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData,
      StringBuilder DeviceInstanceId, UInt32 DeviceInstanceIdSize, ref UInt32 RequiredSize)
    {
      List<wclDevice> List = wclWinAPI.GetObject<List<wclDevice>>(DeviceInfoSet);
      if (List == null)
        return false;

      foreach (wclDevice Dev in List)
      {
        if (Dev.DevInst == DeviceInfoData.DevInst)
        {
          RequiredSize = (UInt32)Dev.Instance.Length + 1;
          if (DeviceInstanceId == null || DeviceInstanceIdSize < RequiredSize)
            return false;

          DeviceInstanceId.Clear().Append(Dev.Instance);
          return true;
        }
      }
      return false;
    }

    public static Boolean SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet)
    {
      return wclWinAPI.RemoveObject<List<wclDevice>>(DeviceInfoSet) != null;
    }
  }
}
