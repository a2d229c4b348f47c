/*
 * Defines the progress and result messages that commands publish; the type and status enums are
 * serialized to JSON by name.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace AM.Actions.Remote
{
  public enum NotificationType
  {
    Info,
    Task,
    ActionCompletion
  }

  public enum NotificationStatus
  {
    Unknown,
    InProgress,
    Succeeded,
    SucceededWithWarnings,
    Failed
  }

  /// <summary>
  /// Each instance gets a new Id, and CommandId ties it to the command that published it.
  /// </summary>
  public class Notification
  {
    public Guid Id { get; set; }
    public Guid CommandId { get; set; }
    public Guid ComputerId { get; set; }
    public string Message { get; set; }
    public string Details { get; set; }

    [JsonConverter(typeof(StringEnumConverter))]
    public NotificationType Type { get; set; }

    [JsonConverter(typeof(StringEnumConverter))]
    public NotificationStatus Status { get; set; }

    public int PercentCompleted { get; set; }
    

    public Notification()
    {
      Id = Guid.NewGuid();
    }

    public Notification(Guid commandId, string message) : this()
    {
      CommandId = commandId;
      Message = message;
      
    }

    /// <summary>
    /// Both status helpers force PercentCompleted to 100; SetFailed also overwrites Details with
    /// the failure message.
    /// </summary>
    public void SetSucceeded()
    {
      PercentCompleted = 100;
      Status = NotificationStatus.Succeeded;
    }

    public void SetFailed(string message)
    {
      PercentCompleted = 100;
      Status = NotificationStatus.Failed;
      Details = message;
    }
  }
}
