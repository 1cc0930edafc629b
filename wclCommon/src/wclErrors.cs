/*
 * Holds the library's result codes, two Windows error values and its exceptions;
 * wclEInvalidArgument derives from wclException, so catching wclException also catches it.
 */
using System;

namespace wclCommon
{
  public static class wclErrors
  {
    public const Int32 WCL_E_SUCCESS = 0;
    public const Int32 WCL_E_INVALID_ARGUMENT = 0x00010000;

    /// <summary>
    /// Win32's result for a wait ended by a queued APC.
    /// </summary>
    public const UInt32 WAIT_IO_COMPLETION = 0x000000C0;
  }

  public static class wclGlobals
  {
    public const UInt32 ERROR_SUCCESS = 0;
    public const UInt32 ERROR_CALL_NOT_IMPLEMENTED = 120;
  }

  public class wclException : Exception
  {
    public wclException(String Message)
      : base(Message)
    {
    }
  }

  public class wclEInvalidArgument : wclException
  {
    public wclEInvalidArgument(String Message)
      : base(Message)
    {
    }
  }
}
