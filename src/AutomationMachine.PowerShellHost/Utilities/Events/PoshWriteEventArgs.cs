/*
 * Text of one host write and the severity it came with.
 */
using System;

namespace AutomationMachine.PowerShellHost.Utilities.Events
{
  public class PoshWriteEventArgs : EventArgs
  {
    public string Message { get; set; }
    public MessageType MessageType { get; set; }
  }
}
