/*
 * Runs an initialization script remotely and turns its host output into step notifications through
 * a line protocol. A line prefixed with TASK: opens a new Task notification that becomes the
 * active one. [DONE] and [ERROR] lines close the active notification as succeeded or failed, and
 * any other line becomes an Info notification. Error and warning output raise the overall
 * CommandStatus.
 */
using System;
using System.Management.Automation;
using AutomationMachine.Data.Types;
using AutomationMachine.PowerShellHost;
using AutomationMachine.PowerShellHost.Utilities.Events;

namespace AM.Actions.Remote
{

  public class AmRemoteInitializeCommand : AmRemoteCommand
  {
    private const string DoneStatusId = "[DONE]";
    private const string ErrorStatusId = "[ERROR]";
    private const string TaskMessagePrefix = "TASK:";
    

    /// <summary>
    /// Runs the protected base constructor, so the host and event hooks exist and this class's
    /// write override receives the script output.
    /// </summary>
    public AmRemoteInitializeCommand(Guid computerId, string computerFqdn, Credentials credentials, string command)
    {
      Id = Guid.NewGuid();
      ComputerId = computerId;
      ComputerFqdn = computerFqdn;
      Credentials = credentials;
      Command = command;
    }

    protected override void PsHostUiOnOnWrite(object sender, PoshWriteEventArgs args)
    {
      var message = args.Message.Trim();
      if (message == string.Empty) return;
      Notification notification;

      if (message.Equals(DoneStatusId, StringComparison.InvariantCultureIgnoreCase))
      {
        notification = ActiveNotification;
        ActiveNotification.SetSucceeded();
      }
      else if (message.Equals(ErrorStatusId, StringComparison.InvariantCultureIgnoreCase))
      {
        notification = ActiveNotification;
        ActiveNotification.SetFailed(args.Message);
        CommandStatus = NotificationStatus.Failed;
      }
      else
      {
        // Substring(6) drops six characters of the trimmed line, the five-character prefix plus
        // one more, so "TASK: Copy files" becomes "Copy files".
        notification = NewNotification(
          message.StartsWith(TaskMessagePrefix) ? message.Substring(6) : args.Message,
          message.StartsWith(TaskMessagePrefix) ? NotificationType.Task : NotificationType.Info,
          DetermineNotificationStatus(message, args.MessageType));

        if (notification.Status == NotificationStatus.Failed ||
          notification.Status == NotificationStatus.SucceededWithWarnings)
        {
          CommandStatus = notification.Status;
        }
      }

      // Warning output marks the notification SucceededWithWarnings whichever branch produced it,
      // including [DONE].
      if (args.MessageType == MessageType.Warning)
      {
        notification.Status = NotificationStatus.SucceededWithWarnings;
      }

      // Info lines never become active, so [DONE] and [ERROR] close the latest task rather than an
      // info line.
      if (notification.Type != NotificationType.Info)
      {
        ActiveNotification = notification;
      }
      
      NotificationSubject.OnNext(notification);
    }

    /// <summary>
    /// Error output maps to Failed and warnings to SucceededWithWarnings. Otherwise, TASK: lines
    /// are InProgress and every other line is Unknown.
    /// </summary>
    private NotificationStatus DetermineNotificationStatus(string message, MessageType messageType)
    {
      var status = NotificationStatus.Unknown;
      switch (messageType)
      {
        case MessageType.Warning:
          status = NotificationStatus.SucceededWithWarnings;
          break;
        case MessageType.Error:
          status = NotificationStatus.Failed;
          break;
      }
      if (status == NotificationStatus.Unknown)
      {
        status = message.StartsWith(TaskMessagePrefix) ? NotificationStatus.InProgress : NotificationStatus.Unknown;
      }
      return status;
    }
  }
}
