/*
 * PowerShell host that gives a runspace its name, a fixed version 1.0, an id and the given UI,
 * whose writes become events. Exit requests and application notifications are ignored, and
 * entering or leaving a nested prompt throws NotSupportedException.
 */
using System;
using System.Globalization;
using System.Management.Automation.Host;

namespace AutomationMachine.PowerShellHost
{
  public class AMPSHost : PSHost
  {
    private readonly AmPowerShellHostUiBase _ui;
    private readonly string _name;
    /// <summary>
    /// Set once per host object, so InstanceId stays the same for the host's whole life.
    /// </summary>
    private readonly Guid _instanceId = Guid.NewGuid();

    public AMPSHost(AmPowerShellHostUiBase ui, string name)
    {
      _ui = ui;
      _name = name;
    }

    public override string Name => _name;
    public override Version Version => new Version(1, 0);
    public override Guid InstanceId => _instanceId;
    public override PSHostUserInterface UI => _ui;
    public override CultureInfo CurrentCulture => CultureInfo.CurrentCulture;
    public override CultureInfo CurrentUICulture => CultureInfo.CurrentUICulture;

    /// <summary>
    /// The exit code is dropped; nothing here ends the run.
    /// </summary>
    public override void SetShouldExit(int exitCode)
    {
    }

    public override void EnterNestedPrompt()
    {
      throw new NotSupportedException("Nested prompts are not supported by this host.");
    }

    public override void ExitNestedPrompt()
    {
      throw new NotSupportedException("Nested prompts are not supported by this host.");
    }

    public override void NotifyBeginApplication()
    {
    }

    public override void NotifyEndApplication()
    {
    }
  }
}
