/*
 * Static helpers for Win32 interop: per-process mutex names, error text looked up in an XML list,
 * pointer offsets, zero-filled unmanaged memory, HRESULT building and testing, splitting words and
 * bytes, and sleeps and waits. Every sleep and wait here is alertable, so APCs queued to the
 * calling thread run while it blocks. A wclMessageReceiver opened in APC mode relies on exactly
 * that from the thread that opened it.
 */
using System;
using System.Xml;
using System.Threading;
using System.Diagnostics;

namespace wclCommon
{
  public static class wclHelpers
  {
    /// <summary>
    /// HRESULT facility code for Win32 errors, placed in bits 16 to 26 by HResultFromWin32.
    /// </summary>
    private const short FACILITY_WIN32 = 7;

    /// <summary>
    /// Where GetErrorInfo loads the error list from: an internet address or a local file.
    /// </summary>
    public static String ErrorInfoAddress = "https://www.errors.example/errors.xml";

    public static IntPtr CreateMutex(String Name, Boolean Unique, Boolean Own = false)
    {
      String N;

      if (Unique)
      {
        // The process id is appended as eight hex digits, so each process gets its own name. For
        // example, Name "M" in process 255 becomes "M000000FF".
        N = Name + Process.GetCurrentProcess().Id.ToString("X8");
      }
      else
      {
        N = Name;
      }

      // Own asks for initial ownership by the calling thread.
      return wclWinAPI.CreateMutex(IntPtr.Zero, Own, N);
    }

    /// <summary>
    /// Loads the error list from ErrorInfoAddress on every call; any load or parse failure, or a
    /// missing attribute, returns false with all outputs empty.
    /// </summary>
    public static Boolean GetErrorInfo(Int32 Error,
      out String Framework, out String Category, out String Constant,
      out String Description)
    {
      Framework = "";
      Category = "";
      Constant = "";
      Description = "";

      Boolean R = false;

      XmlDocument Errors = new XmlDocument();

      try
      {
        // With no resolver, external resources that the document references, such as DTDs or
        // entities, are not fetched.
        Errors.XmlResolver = null;
        Errors.Load(ErrorInfoAddress);

        XmlElement Root = Errors.DocumentElement;

        if (Root != null && Root.LocalName == "errors")
        {
          // Each child is cast to XmlElement, so any other kind of node, such as an XML comment,
          // throws and ends the search in the catch with false.
          foreach (XmlElement Framew in Root.ChildNodes)
          {
            if (Framew.LocalName == "framework")
            {
              foreach (XmlElement Categ in Framew.ChildNodes)
              {
                if (Categ.LocalName == "category")
                {
                  foreach (XmlElement E in Categ.ChildNodes)
                  {
                    if (E.LocalName == "error")
                    {
                      // The value attribute is parsed as hex, so one entry can match a negative
                      // code. For example, "80070005" becomes -2147024891.
                      if (Convert.ToInt32(E.Attributes["value"].Value, 16) == Error)
                      {
                        Framework = Framew.Attributes["name"].Value;
                        Category = Categ.Attributes["name"].Value;
                        Constant = E.Attributes["const"].Value;
                        Description = E.InnerText;
                        R = true;
                      }
                    }

                    // R is tested after each inner loop so that a match breaks out of all three
                    // loops, and the first match in document order wins.
                    if (R)
                    {
                      break;
                    }
                  }
                }

                if (R)
                {
                  break;
                }
              }
            }

            if (R)
            {
              break;
            }
          }
        }
      }
      catch
      {
        // A missing attribute may fail after some outputs were already filled in.
        Framework = "";
        Category = "";
        Constant = "";
        Description = "";
      }

      return R;
    }

    public static IntPtr IncPtr(IntPtr p, int off)
    {
      // Picks arithmetic that matches the pointer width, because ToInt32 on a 64-bit pointer above
      // the 32-bit range throws.
      if (IntPtr.Size == 8)
      {
        return new IntPtr(p.ToInt64() + off);
      }
      else
      {
        return new IntPtr(p.ToInt32() + off);
      }
    }

    public static void ZeroHGlobal(IntPtr p, Int32 Size)
    {
      wclWinAPI.ZeroMemory(p, Size);
    }

    public static IntPtr AllocHGlobal(Int32 Size)
    {
      IntPtr P;

      try
      {
        // An allocation failure is swallowed and reported as IntPtr.Zero instead of an exception.
        P = System.Runtime.InteropServices.Marshal.AllocHGlobal(Size);
      }
      catch
      {
        P = IntPtr.Zero;
      }

      if (P != IntPtr.Zero)
      {
        // Only a successful block is zero-filled, so callers get either cleared memory or Zero.
        ZeroHGlobal(P, Size);
      }

      return P;
    }

    public static Int32 HResultFromWin32(Int32 Win32Error)
    {
      // Zero and negative values pass through unchanged, because they are already success or an
      // HRESULT.
      if (Win32Error <= 0)
      {
        return Win32Error;
      }
      else
      {
        // Keeps the low 16 bits, sets facility 7 and the failure bit. For example, 5 becomes
        // 0x80070005.
        return (Int32)(((UInt32)Win32Error & 0xffff) | (FACILITY_WIN32 << 16) | 0x80000000);
      }
    }

    public static Boolean Succeeded(Int32 Status)
    {
      // Only the top bit decides, so any non-negative status counts as success.
      return (Status & 0x80000000) == 0;
    }

    public static Boolean Failed(Int32 Status)
    {
      return (Status & 0x80000000) != 0;
    }

    public static UInt16 LoWord(UInt32 nValue)
    {
      // For 0x12345678 this gives 0x5678, and HiWord gives 0x1234.
      return (UInt16)(nValue & 0xffff);
    }

    public static UInt16 HiWord(UInt32 nValue)
    {
      return (UInt16)(nValue >> 16);
    }

    public static Byte LoByte(UInt16 nValue)
    {
      return (Byte)(nValue & 0xff);
    }

    public static Byte HiByte(UInt16 nValue)
    {
      return (Byte)(nValue >> 8);
    }

    public static Boolean SleepEx(UInt32 Milliseconds)
    {
      // True only when the sleep ended early because an APC or I/O completion ran, not because the
      // time ran out.
      return wclWinAPI.SleepEx(Milliseconds, true) == wclErrors.WAIT_IO_COMPLETION;
    }

    public static UInt32 WaitEx(IntPtr[] Handles, UInt32 Milliseconds)
    {
      if (Handles == null || Handles.Length == 0)
      {
        // A null or empty array returns 0xFFFFFFFF, the WAIT_FAILED value, without calling the
        // API.
        return UInt32.MaxValue;
      }
      else
      {
        // Waits for any one handle, not all of them. A signal returns the index of the handle that
        // fired, and an APC returns WAIT_IO_COMPLETION.
        return wclWinAPI.WaitForMultipleObjectsEx((UInt32)Handles.Length, Handles, false, Milliseconds, true);
      }
    }

    public static UInt32 WaitEx(WaitHandle[] Handles, UInt32 Milliseconds)
    {
      if (Handles == null || Handles.Length == 0)
      {
        return UInt32.MaxValue;
      }
      else
      {
        IntPtr[] H = new IntPtr[Handles.Length];

        for (int i = 0; i < Handles.Length; i++)
        {
          // DangerousGetHandle adds no reference, so each WaitHandle must stay open and alive for
          // the whole wait.
          H[i] = Handles[i].SafeWaitHandle.DangerousGetHandle();
        }

        return wclWinAPI.WaitForMultipleObjectsEx((UInt32)H.Length, H, false, Milliseconds, true);
      }
    }

    public static UInt32 WaitEx(IntPtr Handle, UInt32 Milliseconds)
    {
      return wclWinAPI.WaitForSingleObjectEx(Handle, Milliseconds, true);
    }

    public static UInt32 WaitEx(WaitHandle Handle, UInt32 Milliseconds)
    {
      return wclWinAPI.WaitForSingleObjectEx(Handle.SafeWaitHandle.DangerousGetHandle(), Milliseconds, true);
    }

    /// <summary>
    /// Waits without a time limit and re-enters the wait after each APC wake-up, until the result
    /// is 0, meaning the handle was signalled.
    /// </summary>
    public static void WaitEx(IntPtr Handle)
    {
      while (wclWinAPI.WaitForSingleObjectEx(Handle, uint.MaxValue, true) != 0) ;
    }

    public static void WaitEx(WaitHandle Handle)
    {
      while (wclWinAPI.WaitForSingleObjectEx(Handle.SafeWaitHandle.DangerousGetHandle(), uint.MaxValue, true) != 0) ;
    }
  }
}
