/*
 * Sends every text the host is given to one OnWrite event tagged with a MessageType, and sends
 * progress records to OnWriteProgress, so subscribers see PowerShell output without a console. The
 * input methods are left abstract for subclasses.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Host;
using AutomationMachine.PowerShellHost.Utilities.Events;

namespace AutomationMachine.PowerShellHost
{
  //Turns what PowerShell writes to the host into events.
  public abstract class AmPowerShellHostUiBase : PSHostUserInterface
  {
    public event EventHandler<PoshWriteEventArgs> OnWrite;
    public event EventHandler<PoshWriteProgressEventArgs> OnWriteProgress;

    public override void Write(string value)
    {
      RaiseWrite(value, MessageType.Default);
    }

    /// <summary>
    /// Colors are dropped, so colored and plain writes raise the same event.
    /// </summary>
    public override void Write(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value)
    {
      RaiseWrite(value, MessageType.Default);
    }

    public override void WriteLine(ConsoleColor foregroundColor, ConsoleColor backgroundColor, string value)
    {
      RaiseWrite(value, MessageType.Default);
    }

    public override void WriteLine(string value)
    {
      RaiseWrite(value, MessageType.Default);
    }

    /// <summary>
    /// Debug and verbose lines are not told apart from ordinary output: both map to Default.
    /// </summary>
    public override void WriteDebugLine(string message)
    {
      RaiseWrite(message, MessageType.Default);
    }

    public override void WriteVerboseLine(string message)
    {
      RaiseWrite(message, MessageType.Default);
    }

    /// <summary>
    /// Only warning and error lines carry their own MessageType.
    /// </summary>
    public override void WriteWarningLine(string message)
    {
      RaiseWrite(message, MessageType.Warning);
    }

    public override void WriteErrorLine(string value)
    {
      RaiseWrite(value, MessageType.Error);
    }

    /// <summary>
    /// PercentComplete passes through as is, including PowerShell's -1 when no percentage was
    /// given.
    /// </summary>
    public override void WriteProgress(long sourceId, ProgressRecord record)
    {
      // With no subscriber nothing is raised, and the event args object is never built.
      OnWriteProgress?.Invoke(this, new PoshWriteProgressEventArgs
      {
        Message = record.Activity,
        Details = record.StatusDescription,
        PercentCompleted = record.PercentComplete
      });
    }

    /// <summary>
    /// The only place OnWrite is raised; a null or empty message is passed on as given.
    /// </summary>
    private void RaiseWrite(string message, MessageType messageType)
    {
      OnWrite?.Invoke(this, new PoshWriteEventArgs { Message = message, MessageType = messageType });
    }
  }
}
