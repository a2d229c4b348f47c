/*
 * Runs a PowerShell script on a remote computer over a CredSSP runspace and reports progress as an
 * observable stream. Execute creates and opens the runspace, invokes the script, pushes its output
 * to Result and closes the runspace. It publishes a Task notification around each of these steps.
 * Writes and progress reports from the script arrive through host UI events and become further
 * notifications. ActiveNotification is the shared notification that progress, failures and later
 * steps update. CommandStatus accumulates the outcome and is sent last, in an ActionCompletion
 * notification from the finally block.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Remoting;
using System.Management.Automation.Runspaces;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using AutomationMachine.Data.Types;
using AutomationMachine.PowerShellHost;
using AutomationMachine.PowerShellHost.Utilities.Events;

namespace AM.Actions.Remote
{
  public interface IAmRemoteCommand : IDisposable
  {
    Guid Id { get; }
    IObservable<Notification> Notifications { get; }
    IObservable<Collection<PSObject>> Result { get; }

    Task Execute();
  }

  public class AmRemoteCommand : IAmRemoteCommand
  {
    /// <summary>
    /// This is a hot subject, so subscribers receive only notifications published after they
    /// subscribe; subscribe before calling Execute to see every step.
    /// </summary>
    protected readonly Subject<Notification> NotificationSubject = new Subject<Notification>();

    protected readonly Subject<Collection<PSObject>> ResultSubject = new Subject<Collection<PSObject>>();

    protected string Command;

    /// <summary>
    /// Progress reports and failures are attached to this notification. It is replaced by each new
    /// step and, in the base write handler, by every host write.
    /// </summary>
    protected Notification ActiveNotification;
    protected AMPSHost PsHost;
    /// <summary>
    /// Overall outcome, reported in the final ActionCompletion notification.
    /// </summary>
    protected NotificationStatus CommandStatus;
    protected string ComputerFqdn { get; set; }
    protected Guid ComputerId { get; set; }
    protected Credentials Credentials { get; set; }

    public Guid Id { get; set; }
    public IObservable<Notification> Notifications => NotificationSubject.AsObservable();

    public IObservable<Collection<PSObject>> Result => ResultSubject.AsObservable();

    protected AmPowerShellHostUiBase PsHostUi = new AMPSHostDefaultUI();

    /// <summary>
    /// The host is built around PsHostUi, so script writes and progress raise the events hooked
    /// here. The handlers are bound to virtual methods, so a derived override receives them.
    /// </summary>
    protected AmRemoteCommand()
    {
      Id = Guid.NewGuid();
      PsHost = new AMPSHost(PsHostUi, "CustomPSHost");
      PsHostUi.OnWrite += PsHostUiOnOnWrite;
      PsHostUi.OnWriteProgress += PsHostUiOnOnWriteProgress;
    }

    public AmRemoteCommand(Guid computerId, string computerName, Credentials credentials, string command) : this()
    {
      ComputerFqdn = computerName;
      Credentials = credentials;
      Command = command;
      ComputerId = computerId;
    }

    /// <summary>
    /// Failures inside the try are not raised by the returned task. They are sent through
    /// NotificationSubject.OnError, wrapped in a NotificationException that marks
    /// ActiveNotification failed.
    /// </summary>
    public virtual async Task Execute()
    {
      CommandStatus = NotificationStatus.InProgress;
      try
      {
        ActiveNotification = NewNotification("Creating remote PowerShell with CredSSP runspace", NotificationType.Task, NotificationStatus.InProgress);
        NotificationSubject.OnNext(ActiveNotification);
        var connInfo = CredSspConnectionBuilder.BuildConnectionInfo(ComputerFqdn, Credentials);
        var runspace = RunspaceFactory.CreateRunspace(PsHost, connInfo);
        ActiveNotification.SetSucceeded();
        NotificationSubject.OnNext(ActiveNotification);
        
        ActiveNotification = NewNotification("Opening remote PowerShell with CredSSP runspace", NotificationType.Task, NotificationStatus.InProgress);
        NotificationSubject.OnNext(ActiveNotification);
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
            // Invoke blocks, so it runs on the thread pool. Output is published even when the
            // error stream has entries, before the first error is rethrown.
            var result = await Task.Run(() => ps.Invoke());
            ResultSubject.OnNext(result);
            if (ps.Streams.Error.Any())
            {
              throw ps.Streams.Error.First().Exception;
            }
            // Keeps any Failed or SucceededWithWarnings status set by host output handlers during
            // the run; only a status still InProgress becomes Succeeded.
            if (CommandStatus == NotificationStatus.InProgress)
            {
              CommandStatus = NotificationStatus.Succeeded;
            }
          }
          finally
          {
            // An error thrown by the script reaches the outer catch after this line has replaced
            // ActiveNotification, so the failure is recorded on the closing notification.
            ActiveNotification = NewNotification("Closing CredSSP runspace", NotificationType.Task, NotificationStatus.InProgress);
            NotificationSubject.OnNext(ActiveNotification);
            try
            {
              runspace.Close();
            }
            catch (Exception)
            {
              //ignore exception closing remote runspace.
            }
            ActiveNotification.SetSucceeded();
            NotificationSubject.OnNext(ActiveNotification);
          }
        }
      }
      catch (PSRemotingTransportException e)
      {
        // Transport failures while connecting or opening get a fixed message naming the computer
        // instead of the transport's own text.
        CommandStatus = NotificationStatus.Failed;
        var message = $"Error connecting to {ComputerFqdn}";
        NotificationSubject.OnError(new NotificationException(ActiveNotification, message, e));
      }
      catch (Exception e)
      {
        CommandStatus = NotificationStatus.Failed;
        NotificationSubject.OnError(new NotificationException(ActiveNotification, e.Message, e));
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

    /// <summary>
    /// Each host write becomes a new Info notification and the active one, so later progress
    /// reports attach to it.
    /// </summary>
    protected virtual void PsHostUiOnOnWrite(object sender, PoshWriteEventArgs args)
    {
      var notification = NewNotification(args.Message, NotificationType.Info, NotificationStatus.Unknown);
      ActiveNotification = notification;
      NotificationSubject.OnNext(notification);
    }

    /// <summary>
    /// With an active notification, Details becomes the message plus the details; for example
    /// "Copying" and "3 of 10" give "Copying. 3 of 10". Without an active notification, a fresh one
    /// is published but not stored as active. PercentCompleted is copied in both cases.
    /// </summary>
    protected void PsHostUiOnOnWriteProgress(object sender, PoshWriteProgressEventArgs args)
    {
      var activeNotification = ActiveNotification ?? NewNotification(args.Message, args.Details, NotificationType.Info, NotificationStatus.Unknown);
      if (ActiveNotification != null)
      {
        ActiveNotification.Details = args.Message + ". " + args.Details;
      }
      activeNotification.PercentCompleted = args.PercentCompleted;
      NotificationSubject.OnNext(activeNotification);
    }

    protected Notification NewNotification(
        string message, 
        NotificationType type = NotificationType.Info, 
        NotificationStatus status = NotificationStatus.InProgress)
    {
      return new Notification
      {
        CommandId = Id,
        Message = message,
        Type = type,
        Status = status,
        ComputerId = ComputerId
      };
    }

    /// <summary>
    /// Used only by the progress handler when no notification is active.
    /// </summary>
    private Notification NewNotification(
        string message, 
        string details, 
        NotificationType type = NotificationType.Info, 
        NotificationStatus status = NotificationStatus.InProgress)
    {
      return new Notification
      {
        CommandId = Id,
        Message = message,
        Details = details,
        Type = type,
        Status = status,
        ComputerId = ComputerId
      };
    }

    /// <summary>
    /// Detaches the two host UI handlers that the constructor attached.
    /// </summary>
    public void Dispose()
    {
      PsHostUi.OnWrite -= PsHostUiOnOnWrite;
      PsHostUi.OnWriteProgress -= PsHostUiOnOnWriteProgress;
    }
  }
}
