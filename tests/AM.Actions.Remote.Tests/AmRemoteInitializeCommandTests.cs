/*
 * Checks how an initialize command reads its script's host output. 'TASK: ' lines open an
 * in-progress Task, ordinary lines publish Info, and '[DONE]' or '[ERROR]' closes the open task at
 * 100 as Succeeded or Failed. A warning marks the command SucceededWithWarnings.
 */
using System;
using AutomationMachine.Data.Types;
using AutomationMachine.PowerShellHost;
using Xunit;

namespace AM.Actions.Remote.Tests
{
  public class AmRemoteInitializeCommandTests
  {
    /// <summary>
    /// Exposes the protected host and CommandStatus for the assertions.
    /// </summary>
    private class HostedInitializeCommand : AmRemoteInitializeCommand
    {
      public HostedInitializeCommand()
        : base(Guid.NewGuid(), "localhost", new Credentials { UserName = @"AM\svc-am", Password = "Secret1" }, "Initialize-AM.ps1")
      {
      }

      public AMPSHost Host => PsHost;
      public NotificationStatus Status => CommandStatus;
    }

    [Fact]
    public void TaskLines_OpenTasksThatDoneAndErrorClose()
    {
      var command = new HostedInitializeCommand();

      // Six writes give five notifications, because the empty Write-Host publishes nothing; only
      // '[ERROR]' puts its own text into Details.
      var published = HostScript.Run(command, command.Host,
        "Write-Host 'TASK: Copying files'; Write-Host 'copied 3 files'; Write-Host ''; Write-Host '[DONE]'; " +
        "Write-Host 'TASK: Registering'; Write-Host '[ERROR]'");

      Assert.Equal(new[]
      {
        ("Copying files", (string)null, NotificationType.Task, NotificationStatus.InProgress, 0),
        ("copied 3 files", null, NotificationType.Info, NotificationStatus.Unknown, 0),
        ("Copying files", null, NotificationType.Task, NotificationStatus.Succeeded, 100),
        ("Registering", null, NotificationType.Task, NotificationStatus.InProgress, 0),
        ("Registering", "[ERROR]", NotificationType.Task, NotificationStatus.Failed, 100)
      }, published);
      // A failed task carries over to the status of the whole command.
      Assert.Equal(NotificationStatus.Failed, command.Status);
    }

    [Fact]
    public void Warning_SetsSucceededWithWarnings()
    {
      var command = new HostedInitializeCommand();

      var published = HostScript.Run(command, command.Host, "Write-Warning 'Low disk space'");

      Assert.Equal(new[] { ("Low disk space", (string)null, NotificationType.Info, NotificationStatus.SucceededWithWarnings, 0) }, published);
      Assert.Equal(NotificationStatus.SucceededWithWarnings, command.Status);
    }
  }
}
