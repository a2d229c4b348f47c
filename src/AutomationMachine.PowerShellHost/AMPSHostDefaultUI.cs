/*
 * Input side of the event-raising UI, and it refuses everything. Every read and prompt method
 * throws NotSupportedException with one shared message, and no raw UI is offered. Output still
 * reaches the write events of the base class.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Security;

namespace AutomationMachine.PowerShellHost
{
  //The UI of an unattended host: it has no console and no one to answer a prompt.
  public class AMPSHostDefaultUI : AmPowerShellHostUiBase
  {
    private const string NotInteractive = "The Automation Machine host is not interactive.";

    /// <summary>
    /// Anything that reads RawUI receives null rather than console dimensions or key input.
    /// </summary>
    public override PSHostRawUserInterface RawUI => null;

    /// <summary>
    /// A script that asks for a line of input fails with this exception instead of waiting.
    /// </summary>
    public override string ReadLine()
    {
      throw new NotSupportedException(NotInteractive);
    }

    public override SecureString ReadLineAsSecureString()
    {
      throw new NotSupportedException(NotInteractive);
    }

    public override Dictionary<string, PSObject> Prompt(string caption, string message, Collection<FieldDescription> descriptions)
    {
      throw new NotSupportedException(NotInteractive);
    }

    public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName)
    {
      throw new NotSupportedException(NotInteractive);
    }

    public override PSCredential PromptForCredential(string caption, string message, string userName, string targetName,
      PSCredentialTypes allowedCredentialTypes, PSCredentialUIOptions options)
    {
      throw new NotSupportedException(NotInteractive);
    }

    /// <summary>
    /// A choice prompt throws as well; defaultChoice is not used as a fallback.
    /// </summary>
    public override int PromptForChoice(string caption, string message, Collection<ChoiceDescription> choices, int defaultChoice)
    {
      throw new NotSupportedException(NotInteractive);
    }
  }
}
