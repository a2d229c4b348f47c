/*
 * Severity of a host write: ordinary, warning or error output.
 */
namespace AutomationMachine.PowerShellHost.Utilities.Events
{
  public enum MessageType
  {
    Default,
    Warning,
    Error
  }
}
