/*
 * Tests a stored-script remote command in two ways. Run against localhost here, Execute ends in a
 * NotificationException naming the connection step. When a script runs locally on the command's
 * own host, host text and progress records turn into published Info notifications.
 */
using System;
using System.Threading.Tasks;
using AutomationMachine.Data.Types;
using AutomationMachine.PowerShellHost;
using Xunit;

namespace AM.Actions.Remote.Tests
{
  public class AmRemoteCommandTests
  {
    private static readonly Credentials ServiceAccount = new Credentials { UserName = @"AM\svc-am", Password = "Secret1" };

    /// <summary>
    /// Subclass only to reach the protected PsHost, so that HostScript can run a script on it.
    /// </summary>
    private class HostedCommand : AmRemoteCommand
    {
      public HostedCommand() : base(Guid.NewGuid(), "localhost", ServiceAccount, CommandStorage.Commands["update-cache"])
      {
      }

      public AMPSHost Host => PsHost;
    }

    [Fact]
    public async Task Execute_WithoutWsManClient_FailsWithErrorConnecting()
    {
      var command = new AmRemoteCommand(Guid.NewGuid(), "localhost", ServiceAccount, CommandStorage.Commands["update-cache"]);
      Exception error = null;
      command.Notifications.Subscribe(_ => { }, e => error = e);

      await command.Execute();

      // The error must carry the notification of the step that failed, with status Failed.
      var notificationError = Assert.IsType<NotificationException>(error);
      Assert.Equal("Error connecting to localhost", notificationError.Message);
      Assert.Equal("Creating remote PowerShell with CredSSP runspace", notificationError.Notification.Message);
      Assert.Equal(NotificationStatus.Failed, notificationError.Notification.Status);
    }

    [Fact]
    public void HostOutput_BecomesInfoAndProgressSetsPercentCompleted()
    {
      var command = new HostedCommand();

      // Traced: the first progress publishes Caching/Start at 10. Write-Host sets the message and
      // clears details and percent to null and 0. The second progress keeps that message and sets
      // details to 'Caching. Packages' at 40.
      var published = HostScript.Run(command, command.Host,
        "Write-Progress -Activity Caching -Status Start -PercentComplete 10; Write-Host 'Updating cache'; " +
        "Write-Progress -Activity Caching -Status Packages -PercentComplete 40");

      Assert.Equal(new[]
      {
        ("Caching", "Start", NotificationType.Info, NotificationStatus.Unknown, 10),
        ("Updating cache", null, NotificationType.Info, NotificationStatus.Unknown, 0),
        ("Updating cache", "Caching. Packages", NotificationType.Info, NotificationStatus.Unknown, 40)
      }, published);
    }
  }
}
