namespace wclCommon
{
  /// <summary>
  /// How a receiver's messages reach the thread that opened it: through a window of that thread,
  /// through a window on a thread of its own, or as an APC to that thread.
  /// </summary>
  public enum wclMessageSynchronizationKind { skMessages, skThread, skApc };

  public enum wclPowerState { psUnknown, psSuspend, psResume, psResumeAutomatic };

  /// <summary>
  /// Windows versions, oldest first, so kinds compare by age.
  /// </summary>
  public enum wclOsVerKind { osWin2000, osWin10 };
}
