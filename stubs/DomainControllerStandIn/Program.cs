//Stands in for the Active Directory domain controller, which these machines do not have: it listens on a
//loopback port for LDAP over TLS (LDAPS) and answers LDAP v3 simple bind and unbind requests (RFC 4511) for the
//accounts it is given. Its certificate, made on start for localhost and this machine's name, is written to
//CertificatePath for clients to trust (LDAPTLS_CACERT).
//Usage: DomainControllerStandIn <port> DOMAIN\user=password [DOMAIN\user=password ...]
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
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

    public static readonly string CertificatePath = Path.Combine(AppContext.BaseDirectory, "DomainControllerStandIn.pem");
    private static readonly X509Certificate2 Certificate;

    private readonly Dictionary<string, string> _accounts;
    private readonly TcpListener _listener;

    static LdapBindServer()
    {
      //made once, before the first server starts: the client's TLS library reads the certificates it trusts only once
      Certificate = CreateCertificate();
    }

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
        Console.WriteLine($"Domain controller stand-in listening on 127.0.0.1:{args[0]} for {string.Join(", ", accounts.Keys)}, " +
          $"certificate in {CertificatePath}");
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
      using (var stream = new SslStream(client.GetStream()))
      {
        try
        {
          await stream.AuthenticateAsServerAsync(Certificate);
          while (true)
          {
            var message = new AsnReader(await ReadMessageAsync(stream), AsnEncodingRules.BER).ReadSequence();
            var messageId = message.ReadInteger();
            if (!message.PeekTag().HasSameClassAndValue(BindRequest))
            {
              return; //an unbind request, or an operation that a bind-only directory does not serve: close
            }
            var request = message.ReadSequence(BindRequest);
            // The version is read and not checked; a real directory answers an unsupported version
            // with protocolError.
            request.ReadInteger(); //version
            var name = Encoding.UTF8.GetString(request.ReadOctetString());
            // Any non-simple authentication counts as invalid credentials here, while a domain
            // controller also accepts SASL binds.
            var password = request.PeekTag().HasSameClassAndValue(SimpleAuthentication)
              ? Encoding.UTF8.GetString(request.ReadOctetString(SimpleAuthentication))
              : null;
            var valid = password != null && _accounts.TryGetValue(name, out var known) && known == password;
            await stream.WriteAsync(EncodeBindResponse(messageId, valid ? ResultCode.Success : ResultCode.InvalidCredentials,
              valid ? string.Empty : $"Invalid credentials for {name}"));
          }
        }
        catch (Exception e) when (e is IOException || e is AsnContentException || e is AuthenticationException)
        {
          //the client went away, failed the TLS handshake or sent what is not LDAP: close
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

    private static X509Certificate2 CreateCertificate()
    {
      var request = new CertificateRequest("CN=localhost", ECDsa.Create(), HashAlgorithmName.SHA256);
      var names = new SubjectAlternativeNameBuilder();
      names.AddDnsName("localhost");
      names.AddDnsName(Dns.GetHostEntry(Dns.GetHostName()).HostName); //OpenLDAP checks this name for localhost
      request.CertificateExtensions.Add(names.Build());
      var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
      File.WriteAllText(CertificatePath, certificate.ExportCertificatePem());
      return certificate;
    }

    public void Dispose()
    {
      _listener.Stop();
    }
  }
}
