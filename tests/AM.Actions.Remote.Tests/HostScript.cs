using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using AutomationMachine.PowerShellHost;

namespace AM.Actions.Remote.Tests
{
  //Runs a script in a local runspace on a command's own host, as the remote runspace would, and records each
  //notification as it is published (the command updates and publishes the same notification again).
  public static class HostScript
  {
    public static List<(string Message, string Details, NotificationType Type, NotificationStatus Status, int Percent)> Run(
      IAmRemoteCommand command, AMPSHost host, string script)
    {
      var published = new List<(string, string, NotificationType, NotificationStatus, int)>();
      using (command.Notifications.Subscribe(n => published.Add((n.Message, n.Details, n.Type, n.Status, n.PercentCompleted))))
      using (var runspace = RunspaceFactory.CreateRunspace(host))
      using (var ps = PowerShell.Create())
      {
        runspace.Open();
        ps.Runspace = runspace;
        // Invoke is synchronous, so all notifications of the script are in the list before the
        // subscription is disposed.
        ps.AddScript(script).Invoke();
      }
      return published;
    }
  }
}
