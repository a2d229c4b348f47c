//Stands in for the Active Directory domain controller, which these machines do not have: it listens on a
//loopback port and answers LDAP v3 simple bind and unbind requests (RFC 4511) for the accounts it is given.
//Usage: DomainControllerStandIn <port> DOMAIN\user=password [DOMAIN\user=password ...]
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DomainControllerStandIn
{
  public class LdapBindServer : IDisposable
  {
    private enum ResultCode
    {
      Success = 0,
      InvalidCredentials = 49
    }

    private static readonly Asn1Tag BindRequest = new Asn1Tag(TagClass.Application, 0, true);
    private static readonly Asn1Tag BindResponse = new Asn1Tag(TagClass.Application, 1, true);
    private static readonly Asn1Tag SimpleAuthentication = new Asn1Tag(TagClass.ContextSpecific, 0);

    private readonly Dictionary<string, string> _accounts;
    private readonly TcpListener _listener;

    public LdapBindServer(int port, IDictionary<string, string> accounts)
    {
      _accounts = new Dictionary<string, string>(accounts, StringComparer.OrdinalIgnoreCase);
      _listener = new TcpListener(IPAddress.Loopback, port);
      _listener.Start();
      _ = AcceptAsync();
    }

    public static void Main(string[] args)
    {
      var accounts = args.Skip(1).Select(a => a.Split('=', 2)).ToDictionary(a => a[0], a => a[1]);
      using (new LdapBindServer(int.Parse(args[0]), accounts))
      {
        Console.WriteLine($"Domain controller stand-in listening on 127.0.0.1:{args[0]} for {string.Join(", ", accounts.Keys)}");
        Thread.Sleep(Timeout.Infinite);
      }
    }

    private async Task AcceptAsync()
    {
      while (true)
      {
        TcpClient client;
        try
        {
          client = await _listener.AcceptTcpClientAsync();
        }
        catch (Exception)
        {
          return; //the listener was stopped
        }
        _ = ServeAsync(client);
      }
    }

    private async Task ServeAsync(TcpClient client)
    {
      using (client)
      using (var stream = client.GetStream())
      {
        try
        {
          while (true)
          {
            var message = new AsnReader(await ReadMessageAsync(stream), AsnEncodingRules.BER).ReadSequence();
            var messageId = message.ReadInteger();
            if (!message.PeekTag().HasSameClassAndValue(BindRequest))
            {
              return; //an unbind request, or an operation that a bind-only directory does not serve: close
            }
            var request = message.ReadSequence(BindRequest);
            request.ReadInteger(); //version
            var name = Encoding.UTF8.GetString(request.ReadOctetString());
            var password = request.PeekTag().HasSameClassAndValue(SimpleAuthentication)
              ? Encoding.UTF8.GetString(request.ReadOctetString(SimpleAuthentication))
              : null;
            var valid = password != null && _accounts.TryGetValue(name, out var known) && known == password;
            await stream.WriteAsync(EncodeBindResponse(messageId, valid ? ResultCode.Success : ResultCode.InvalidCredentials,
              valid ? string.Empty : $"Invalid credentials for {name}"));
          }
        }
        catch (Exception e) when (e is IOException || e is AsnContentException)
        {
          //the client went away or sent what is not LDAP: close
        }
      }
    }

    private static async Task<byte[]> ReadMessageAsync(Stream stream)
    {
      var head = new byte[2];
      await stream.ReadExactlyAsync(head);
      var lengthBytes = new byte[(head[1] & 0x80) == 0 ? 0 : head[1] & 0x7F];
      await stream.ReadExactlyAsync(lengthBytes);
      var length = lengthBytes.Length == 0 ? head[1] : lengthBytes.Aggregate(0, (sum, b) => (sum << 8) | b);
      var message = new byte[head.Length + lengthBytes.Length + length];
      head.CopyTo(message, 0);
      lengthBytes.CopyTo(message, head.Length);
      await stream.ReadExactlyAsync(message.AsMemory(head.Length + lengthBytes.Length));
      return message;
    }

    private static byte[] EncodeBindResponse(System.Numerics.BigInteger messageId, ResultCode resultCode, string diagnosticMessage)
    {
      var writer = new AsnWriter(AsnEncodingRules.BER);
      using (writer.PushSequence())
      {
        writer.WriteInteger(messageId);
        using (writer.PushSequence(BindResponse))
        {
          writer.WriteEnumeratedValue(resultCode);
          writer.WriteOctetString(Array.Empty<byte>()); //matchedDN
          writer.WriteOctetString(Encoding.UTF8.GetBytes(diagnosticMessage));
        }
      }
      return writer.Encode();
    }

    public void Dispose()
    {
      _listener.Stop();
    }
  }
}
