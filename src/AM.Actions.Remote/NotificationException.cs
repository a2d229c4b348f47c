/*
 * An exception that carries a notification and marks it failed with the exception message when
 * constructed; the parameterless form leaves Notification null.
 */
using System;

namespace AM.Actions.Remote
{
  public class NotificationException : Exception
  {
    public Notification Notification { get; }

    public NotificationException()
    {
    }

    public NotificationException(Notification notification, string message) : base(message)
    {
      Notification = notification;
      Notification.SetFailed(message);
    }

    public NotificationException(Notification notification, string message, Exception innerException) : base(message, innerException)
    {
      Notification = notification;
      Notification.SetFailed(message);
    }
  }
}
