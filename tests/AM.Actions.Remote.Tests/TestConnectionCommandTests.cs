using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using AutomationMachine.Data.Types;
using DomainControllerStandIn;
using Xunit;

namespace AM.Actions.Remote.Tests
{
  public class TestConnectionCommandTests : IDisposable
  {
    private const string Password = "Secret1";
    private readonly string _domain;
    private readonly LdapBindServer _domainController;

    public TestConnectionCommandTests()
    {
      var freePort = new TcpListener(IPAddress.Loopback, 0);
      freePort.Start();
      var port = ((IPEndPoint)freePort.LocalEndpoint).Port;
      freePort.Stop();
      _domain = $"localhost:{port}";
      _domainController = new LdapBindServer(port, new Dictionary<string, string> { [$@"{_domain}\svc-am"] = Password });
    }

    [Fact]
    public async Task Execute_ValidatesAccountAndPingsThenFailsToConnect()
    {
      var (published, error) = await Run($@"{_domain}\svc-am", Password);

      Assert.Contains(("Validating service account", NotificationStatus.Succeeded, null), published);
      Assert.Contains(("Testing ping to localhost", NotificationStatus.Succeeded, null), published);
      Assert.Equal("Error connecting to localhost", Assert.IsType<NotificationException>(error).Message);
    }

    [Theory]
    [InlineData(@"{0}\svc-am", "Wrong1", @"Invalid credentials for {0}\svc-am")]
    [InlineData("svc-am", Password, "Incorrect service account format")]
    [InlineData(@"{0}\svc-am", "", "Unable to authenticate service account with AD, service account credentials are missing")]
    public async Task Execute_FailsServiceAccountValidation(string userName, string password, string expected)
    {
      // {0} in the user name and in the expected text becomes the domain, e.g.
      // 'localhost:5000\svc-am'.
      var (published, _) = await Run(string.Format(userName, _domain), password);

      Assert.Contains(("Validating service account", NotificationStatus.Failed, string.Format(expected, _domain)), published);
    }

    private static async Task<(List<(string, NotificationStatus, string)>, Exception)> Run(string userName, string password)
    {
      // Computer name and FQDN are both 'localhost', so the ping and the connection both target
      // this machine.
      var command = new TestConnectionCommand(Guid.NewGuid(), Guid.NewGuid(), "localhost", "localhost",
        new Credentials { UserName = userName, Password = password });
      var published = new List<(string, NotificationStatus, string)>();
      Exception error = null;
      command.Notifications.Subscribe(n => published.Add((n.Message, n.Status, n.Details)), e => error = e);
      await command.Execute();
      return (published, error);
    }

    public void Dispose()
    {
      _domainController.Dispose();
    }
  }
}
