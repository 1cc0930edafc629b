using System;
using System.Collections.Generic;
using System.Threading;

namespace wclCommon
{
  public delegate void wclPowerStateChangedEvent(object Sender, wclPowerState State);

  public class wclPowerEventsMonitor
  {
    private wclMessageReceiver FReceiver;

    private const UInt32 PBT_APMSUSPEND = 4; // Notifies applications that the system is suspending operation. This applies to system-initiated suspensions and failed-suspend cases.
    private const UInt32 PBT_APMRESUMESUSPEND = 7; // Notifies applications that the system is resuming operation after being suspended.
    private const UInt32 PBT_APMRESUMEAUTOMATIC = 18; // Notifies applications that the system is resuming operation after being suspended but that the system is automatically waking the device (for example, it will be performing maintenance or upgrades). The user has not manually interacted with the device.

    // An application has received notification that the system is resuming operation, but no user input has been detected since the system was suspended. Note that if this event is received, then it indicates that the user was not present to explicitly request that the system resume. This most commonly occurs when the system is resumed for maintenance tasks. All applications should explicitly check all volatile state associated with security, such as administrator privilege, credentials, or the presence of some hardware dongle, before performing tasks that depend on that state.

    private wclPowerStateChangedEvent FEvent;

    /// <summary>
    /// Maps Windows power broadcast codes to wclPowerState; any other code is reported as psUnknown
    /// rather than dropped.
    /// </summary>
    protected virtual void MessageReceived(wclMessage Message)
    {
      if (Message.Category == wclMessage.WCL_MSG_CATEGORY_SYSTEM && Message.Id == wclMessage.WCL_MSG_ID_SYS_POWER_STATE_CHANGED)
      {
        wclPowerState State;

        switch (((wclPowerStateChangeMessage)Message).State)
        {
          case PBT_APMSUSPEND: State = wclPowerState.psSuspend; break;
          case PBT_APMRESUMESUSPEND: State = wclPowerState.psResume; break;
          case PBT_APMRESUMEAUTOMATIC: State = wclPowerState.psResumeAutomatic; break;
          default: State = wclPowerState.psUnknown; break;
        }

        DoPowerStateChanged(State);
      }
    }

    protected virtual void DoPowerStateChanged(wclPowerState State)
    {
      wclPowerStateChangedEvent Event = FEvent;
      if (Event != null)
      {
        Event(this, State);
      }
    }

    public wclPowerEventsMonitor()
    {
      FReceiver = new wclMessageReceiver();
      FReceiver.OnMessage += new wclMessageEvent(MessageReceived);

      FEvent = null;
    }

    /// <summary>
    /// Close receiver.
    /// </summary>
    /// <returns>0 if succeeded</returns>
    public int Close()
    {
      if (FReceiver.Listening)
      {
        return FReceiver.Close();
      }
      else
      {
        return 90113;
      }
    }

    /// <summary>
    /// Open receiver.
    /// </summary>
    /// <returns>0 if succeeded</returns>
    public int Open()
    {
      // Opening twice is refused with its own code, and systems older than Windows 2000 get a
      // separate code.
      if (FReceiver.Listening)
      {
        return 90112;
      }
      else if (wclOsVersion.OsVersion >= wclOsVerKind.osWin2000)
      {
        return FReceiver.Open();
      }
      else
      {
        return 90114;
      }
    }

    /// <summary>
    /// Power state changes active.
    /// </summary>
    public Boolean Active
    {
      get { return FReceiver.Listening; }
    }

    /// <summary>
    /// Occurs when a power mode event has been detected.
    /// </summary>
    public event wclPowerStateChangedEvent OnPowerStateChanged
    {
      // Lock-free add: retry until no other thread changed FEvent between the read and the swap.
      add
      {
        wclPowerStateChangedEvent Current = FEvent;
        wclPowerStateChangedEvent Prev;
        do
        {
          Prev = Current;
          wclPowerStateChangedEvent Combined = (wclPowerStateChangedEvent)Delegate.Combine(Prev, value);
          Current = Interlocked.CompareExchange<wclPowerStateChangedEvent>(ref FEvent, Combined, Prev);
        }
        while (!Object.ReferenceEquals(Current, Prev));
      }
      remove
      {
        wclPowerStateChangedEvent Current = FEvent;
        wclPowerStateChangedEvent Prev;
        do
        {
          Prev = Current;
          wclPowerStateChangedEvent Removed = (wclPowerStateChangedEvent)Delegate.Remove(Prev, value);
          Current = Interlocked.CompareExchange<wclPowerStateChangedEvent>(ref FEvent, Removed, Prev);
        }
        while (!Object.ReferenceEquals(Current, Prev));
      }
    }
  }
}
