/*
 * One progress record: activity, status text and percentage as PowerShell reported it.
 */
using System;

namespace AutomationMachine.PowerShellHost.Utilities.Events
{
  public class PoshWriteProgressEventArgs : EventArgs
  {
    public string Message { get; set; }
    public string Details { get; set; }
    public int PercentCompleted { get; set; }
  }
}
