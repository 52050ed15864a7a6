// Stand-in mail server for trying and testing ExcelLib's SendMailSMTPforSSL; not a real mail server.
// It runs on the SmtpServer package: implicit TLS on the first port, STARTTLS on the second, both on
// 127.0.0.1 with a self-signed certificate for localhost (written as localhost.pem into the folder
// once both ports listen). AUTH with one user name and password is required. Each message received
// is saved into the folder as an .eml file, headed by X-Envelope-From and X-Envelope-To lines that
// hold its envelope sender and recipients (BCC included).
using System;
using System.Buffers;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.ComponentModel;
using SmtpServer.Mail;
using SmtpServer.Net;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace SmtpStub
{
    class Program
    {
        static async Task<int> Main(string[] args)
        {
            string user = args.Length > 3 ? args[3] : Environment.GetEnvironmentVariable("SMTP_STUB_USER");
            string password = args.Length > 4 ? args[4] : Environment.GetEnvironmentVariable("SMTP_STUB_PASSWORD");
            if (args.Length < 3 || string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password))
            {
                Console.Error.WriteLine("usage: SmtpStub <ssl port> <starttls port> <folder> [<user> <password>]");
                Console.Error.WriteLine("       (or the user and password in SMTP_STUB_USER and SMTP_STUB_PASSWORD)");
                return 2;
            }
            int sslPort = int.Parse(args[0]);
            int startTlsPort = int.Parse(args[1]);
            string folder = Directory.CreateDirectory(args[2]).FullName;
            X509Certificate2 certificate = CreateCertificate();

            ISmtpServerOptions options = new SmtpServerOptionsBuilder()
                .ServerName("localhost")
                .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, sslPort)).IsSecure(true)
                    .Certificate(certificate).AuthenticationRequired())
                .Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, startTlsPort)).IsSecure(false)
                    .Certificate(certificate).AllowUnsecureAuthentication(false).AuthenticationRequired())
                .Build();

            EndpointListenerFactory listeners = new EndpointListenerFactory();
            int started = 0;
            listeners.EndpointStarted += (sender, e) =>
            {
                if (Interlocked.Increment(ref started) == 2)
                {
                    string pem = Path.Combine(folder, "localhost.pem");
                    File.WriteAllText(pem + ".tmp", certificate.ExportCertificatePem());
                    File.Move(pem + ".tmp", pem, true);
                    Console.WriteLine("listening on 127.0.0.1:" + sslPort + " (SSL) and 127.0.0.1:" + startTlsPort + " (STARTTLS); certificate " + pem);
                }
            };

            ServiceProvider services = new ServiceProvider();
            services.Add(listeners);
            services.Add(new DelegatingUserAuthenticator((u, p) => u == user && p == password));
            services.Add(new FolderMessageStore(folder));

            await new SmtpServer.SmtpServer(options, services).StartAsync(CancellationToken.None);
            return 0;
        }

        static X509Certificate2 CreateCertificate()
        {
            using (RSA rsa = RSA.Create(2048))
            {
                // 起動ごとに別の subject: cert-sync は同じ subject の証明書を入れ替えるとき新しい方も消してしまう
                CertificateRequest request = new CertificateRequest("CN=localhost, OU=SmtpStub " + Guid.NewGuid().ToString("N"), rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("localhost");
                names.AddIpAddress(IPAddress.Loopback);
                request.CertificateExtensions.Add(names.Build());
                return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            }
        }
    }

    class FolderMessageStore : MessageStore
    {
        readonly string folder;

        public FolderMessageStore(string folder)
        {
            this.folder = folder;
        }

        /// <summary>
        /// Unlike a real mail server, this store delivers nothing: every transaction is written to
        /// a file and answered with OK, with no check on the sender, the recipients or the message
        /// size.
        /// </summary>
        public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            string envelope = "X-Envelope-From: " + transaction.From.AsAddress() + "\r\n"
                + "X-Envelope-To: " + string.Join(", ", transaction.To.Select(m => m.AsAddress())) + "\r\n";
            string path = Path.Combine(folder, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N") + ".eml");
            using (FileStream file = File.Create(path))
            {
                await file.WriteAsync(Encoding.ASCII.GetBytes(envelope), cancellationToken);
                foreach (ReadOnlyMemory<byte> segment in buffer)
                {
                    await file.WriteAsync(segment, cancellationToken);
                }
            }
            Console.WriteLine("saved " + path);
            return SmtpResponse.Ok;
        }
    }
}
