using System.DirectoryServices.Protocols;
using System.Net;

namespace AutomationMachine.Utilities.Windows
{
  public static class Authentication
  {
    //Checks an account with an LDAP v3 simple bind as domain\userName, over TLS (LDAPS), to the server that the domain names.
    public static bool TryValidateUser(string userName, string password, string domain, out string message)
    {
      // Only LdapException is turned into false; any other exception reaches the caller.
      try
      {
        // The domain string is the server name; as the tests show, a domain given as host:port
        // reaches that port instead of 636.
        using (var connection = new LdapConnection(new LdapDirectoryIdentifier(domain, 636),
          new NetworkCredential(userName, password, domain), AuthType.Basic))
        {
          connection.SessionOptions.ProtocolVersion = 3;
          connection.SessionOptions.SecureSocketLayer = true;
          connection.Bind();
        }
        message = string.Empty;
        return true;
      }
      catch (LdapException e)
      {
        // The server's own diagnostic wins when it sends one; the tests expect "Invalid
        // credentials for ..." from it.
        message = string.IsNullOrEmpty(e.ServerErrorMessage) ? e.Message : e.ServerErrorMessage;
        return false;
      }
    }
  }
}
