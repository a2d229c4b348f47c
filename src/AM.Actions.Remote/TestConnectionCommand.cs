/*
 * Checks that a computer can be managed remotely by running three steps in order. It validates the
 * service account against the domain, pings the computer, then opens a CredSSP runspace to read
 * the execution policy. Each step publishes Task notifications through the base class's subject
 * and writes CommandStatus on failure. A failed ping only downgrades the status to
 * SucceededWithWarnings. Steps run even after an earlier one fails, and the completion
 * notification is sent from the finally block.
 */
using System;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Remoting;
using System.Management.Automation.Runspaces;
using System.Net.NetworkInformation;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using AutomationMachine.Data.Types;
using AutomationMachine.PowerShellHost;
using AutomationMachine.Utilities.Windows;

namespace AM.Actions.Remote
{
  public class TestConnectionCommand : AmRemoteCommand
  {
    private readonly string _computerName;

    /// <summary>
    /// Uses the action id as the command id, so notifications carry the caller's id.
    /// Get-ExecutionPolicy is the script that TestCredSsp runs.
    /// </summary>
    public TestConnectionCommand(Guid actionId, Guid computerId, string computerName, string computerFqdn, Credentials credentials)
    {
      Id = actionId;
      ComputerId = computerId;
      _computerName = computerName;
      ComputerFqdn = computerFqdn;
      Credentials = credentials;
      Command = "Get-ExecutionPolicy";
    }

    /// <summary>
    /// Ping and TestCredSsp catch their own errors. An exception from account validation leaves
    /// Execute after the completion notification has been published.
    /// </summary>
    public override async Task Execute()
    {
      CommandStatus = NotificationStatus.InProgress;
      try
      {
        // Validation runs on the thread pool because the domain check is a synchronous call.
        await Task.Run(() => ValidateServiceAccount());
        await Ping();
        await TestCredSsp();
        if (CommandStatus == NotificationStatus.InProgress)
        {
          CommandStatus = NotificationStatus.Succeeded;
        }       
      }
      finally
      {
        //Publish the Command Completion Notification
        NotificationSubject.OnNext(new Notification(Id, string.Empty)
        {
          Type = NotificationType.ActionCompletion,
          ComputerId = ComputerId,
          Status = CommandStatus
        });
      }
    }

    private void ValidateServiceAccount()
    {
      ActiveNotification = NewNotification("Validating service account", NotificationType.Task, NotificationStatus.InProgress);
      NotificationSubject.OnNext(ActiveNotification);
      // A missing user name or password fails the step without contacting the domain.
      if (string.IsNullOrEmpty(Credentials.UserName) || string.IsNullOrEmpty(Credentials.Password))
      {
          ActiveNotification.SetFailed("Unable to authenticate service account with AD, service account credentials are missing");
          CommandStatus = NotificationStatus.Failed;
      }
      else { 
        var result = Credentials.UserName.Split('\\');
        if (result.Length > 1)
        {
          string message;
          if (Authentication.TryValidateUser(result[1], Credentials.Password, result[0], out message))
          {
            ActiveNotification.SetSucceeded();
          }
          else
          {
            ActiveNotification.SetFailed(message);
            CommandStatus = NotificationStatus.Failed;
          }
        }
        else
        {
          ActiveNotification.SetFailed("Incorrect service account format");
          CommandStatus = NotificationStatus.Failed;
        }

      }
      NotificationSubject.OnNext(ActiveNotification);

    }

    /// <summary>
    /// Unlike the other steps, no InProgress notification is published first; only the finished
    /// result is sent.
    /// </summary>
    private async Task Ping()
    {
      ActiveNotification = NewNotification("Testing ping to " + (string.IsNullOrEmpty(ComputerFqdn) ? _computerName : ComputerFqdn), 
        NotificationType.Task, NotificationStatus.InProgress);
      try
      {
        // An empty FQDN throws into the catch below, failing the step with a message naming the
        // computer that could not be resolved.
        if (string.IsNullOrEmpty(ComputerFqdn))
        {
          throw new Exception($"Cannot resolve FQDN of {_computerName}");
        }
        PingReply reply;
        using (var ping = new Ping())
        {
          // Waits up to 5000 ms for a reply.
          reply = await ping.SendPingAsync(ComputerFqdn, 5000);
        }

        if (reply.Status == IPStatus.Success)
        {
          ActiveNotification.SetSucceeded();
        }
        else
        {
          ActiveNotification.SetFailed($"Error pinging {ComputerFqdn}.");
          // A non-success reply marks the step failed, but the command only as
          // SucceededWithWarnings.
          CommandStatus = NotificationStatus.SucceededWithWarnings;
        }
      }
      catch (Exception e)
      {
        ActiveNotification.SetFailed(e.Message);
        CommandStatus = NotificationStatus.Failed;
      }

      NotificationSubject.OnNext(ActiveNotification);
    }

    private async Task TestCredSsp()
    {
      try
      {
        ActiveNotification = NewNotification("Testing PowerShell remoting CredSSP",
          NotificationType.Task, NotificationStatus.InProgress);
        NotificationSubject.OnNext(ActiveNotification);
        var connInfo = CredSspConnectionBuilder.BuildConnectionInfo(ComputerFqdn, Credentials);
        var runspace = RunspaceFactory.CreateRunspace(PsHost, connInfo);
        runspace.Open();
        runspace.CreatePipeline();
        ActiveNotification.SetSucceeded();
        NotificationSubject.OnNext(ActiveNotification);

        using (var ps = PowerShell.Create())
        {
          ps.Runspace = runspace;
          ps.AddScript(Command);
          try
          {
            ActiveNotification = NewNotification("Checking PowerShell execution policy", NotificationType.Task, NotificationStatus.InProgress);
            NotificationSubject.OnNext(ActiveNotification);
            // Invoke blocks, so it runs on the thread pool.
            var result = await Task.Run(() => ps.Invoke());

            if (ps.Streams.Error.Any())
            {
              throw ps.Streams.Error.First().Exception;
            }
            if (result.Any())
            {
              // The text of the first output object must equal Bypass exactly, with case; for
              // example, RemoteSigned fails the step.
              var policy = result[0].ToString();
              if (policy.Equals("Bypass"))
              {
                ActiveNotification.SetSucceeded();
              }
              else
              {
                ActiveNotification.SetFailed($"Current execution policy is \"{policy}\", but \"Bypass\" is required.");
                CommandStatus = NotificationStatus.Failed;
              }
            }
            else
            {
              // A run with no output at all also fails the step.
              ActiveNotification.SetFailed("Execution of the PowerShell command failed");
              CommandStatus = NotificationStatus.Failed;
            }

          }
          finally
          {
            try
            {
              runspace.Close();
            }
            catch (Exception)
            {
              //ignore exception closing remote runspace.
            }
            // Publishes the execution-policy notification after the runspace is closed, whether or
            // not the check threw.
            NotificationSubject.OnNext(ActiveNotification);
          }
        }
      }
      catch (PSRemotingTransportException e)
      {
        // Connection failures get a fixed message naming the FQDN. The exception marks the active
        // notification failed before it is passed to OnError.
        CommandStatus = NotificationStatus.Failed;
        var message = $"Error connecting to {ComputerFqdn}";
        NotificationSubject.OnError(new NotificationException(ActiveNotification, message, e));
      }
      catch (Exception e)
      {
        CommandStatus = NotificationStatus.Failed;
        NotificationSubject.OnError(new NotificationException(ActiveNotification, e.Message, e));
      }
    }
  }
}
