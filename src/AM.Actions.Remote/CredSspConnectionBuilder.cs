/*
 * Builds WinRM connection settings that authenticate to a computer with CredSSP, using the given
 * user name and password.
 */
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;
using AutomationMachine.Data.Types;

namespace AM.Actions.Remote
{
  public class CredSspConnectionBuilder
  {
    public static WSManConnectionInfo BuildConnectionInfo(string computerName, Credentials credentials)
    {
      SecureString securePassword;
      unsafe
      {
        // The password characters are pinned so that SecureString can copy them from a pointer
        // with the given length.
        fixed (char* chars = credentials.Password.ToCharArray())
        {
          securePassword = new SecureString(chars, credentials.Password.Length);
        }
      }

      var credential = new PSCredential(credentials.UserName, securePassword);
      // No SSL, port 5985 and /wsman target the WinRM HTTP listener with the default PowerShell
      // configuration.
      var connectionInfo = new WSManConnectionInfo(false, computerName, 5985, "/wsman",
        "http://schemas.microsoft.com/powershell/Microsoft.PowerShell", credential)
      {
        AuthenticationMechanism = AuthenticationMechanism.Credssp,
        ProxyAuthentication = AuthenticationMechanism.Negotiate
      };

      return connectionInfo;
    }
  }
}
