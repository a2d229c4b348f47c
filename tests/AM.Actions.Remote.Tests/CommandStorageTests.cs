/*
 * Pins the exact script text of some stored commands and the JSON form of a notification.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace AM.Actions.Remote.Tests
{
  public class CommandStorageTests
  {
    [Fact]
    public void Commands_GiveTheStoredScripts()
    {
      Assert.Equal("Import-Module AMClient;Enable-AMLogons", CommandStorage.Commands["enable-logons"]);
      Assert.Equal("powershell.exe -command {Import-Module AMClient;Invoke-AMEvent -Name Reboot}", CommandStorage.Commands["start-deployment"]);
      // The reset-tracking entry is a format string: {0} and {1} take quoted id lists, here with
      // one id each.
      Assert.Equal("Import-Module AMClient;Remove-AMTrackingData -PackageIds @('p1') -ActionIds @('a1')",
        string.Format(CommandStorage.Commands[CommandStorage.ResetTrackingDataAmCommandId], "'p1'", "'a1'"));
    }

    [Fact]
    public void Notification_IsSerializedWithTypeAndStatusByName()
    {
      // Both enums must serialize as names rather than numbers, e.g. 'SucceededWithWarnings'.
      var json = JObject.FromObject(new Notification { Type = NotificationType.Task, Status = NotificationStatus.SucceededWithWarnings });

      Assert.Equal("Task", (string)json["Type"]);
      Assert.Equal("SucceededWithWarnings", (string)json["Status"]);
    }
  }
}
