// Stand-in for the Windows version that wclCommon reads: this machine plays Windows 10, not an IoT
// edition, so device notifications take the user32 and setupapi path.
namespace wclCommon
{
  public static class wclOsVersion
  {
    public static wclOsVerKind OsVersion
    {
      get { return wclOsVerKind.osWin10; }
    }

    public static bool IsWinIot
    {
      get { return false; }
    }
  }
}
