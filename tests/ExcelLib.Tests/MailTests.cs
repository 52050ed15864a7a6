/*
 * Tests ExcelLib.SendMailSMTPforSSL against an SmtpStub process that the fixture starts once for
 * the whole test class. The fixture picks two free loopback ports and passes them with a temporary
 * folder on the command line, and the credentials through environment variables. It then waits for
 * localhost.pem to appear in that folder and imports it with cert-sync, so TLS to localhost
 * succeeds. Each test writes a MimeKit message to its own .eml file, clears mails earlier tests
 * left in the shared folder, sends, and loads the single .eml found there afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using MimeKit;
using Xunit;

namespace ExcelLib.Tests
{
    // stubs/SmtpStub を空きポートで起動し、その証明書を Mono に信頼させる
    public class SmtpStubFixture : IDisposable
    {
        public const string User = "tester";
        public const string Password = "stub-password";
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "ExcelLibMail", Guid.NewGuid().ToString("N"));
        public readonly int SslPort = FreePort();
        public readonly int StartTlsPort = FreePort();
        readonly Process stub;

        public SmtpStubFixture()
        {
            // The DLL path comes from an AssemblyMetadata attribute keyed "SmtpStub" on the test
            // assembly; Single throws unless exactly one such attribute exists.
            string dll = typeof(SmtpStubFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "SmtpStub").Value;
            // Arguments go in the order DLL, SSL port, STARTTLS port, folder; UseShellExecute has
            // to be false for EnvironmentVariables to be applied.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + SslPort + " " + StartTlsPort + " \"" + Folder + "\"") { UseShellExecute = false };
            start.EnvironmentVariables["SMTP_STUB_USER"] = User;
            start.EnvironmentVariables["SMTP_STUB_PASSWORD"] = Password;
            stub = Process.Start(start);

            string pem = Path.Combine(Folder, "localhost.pem");
            // Polls up to 300 times at 100 ms, about 30 seconds, and fails at once if the process
            // has already exited.
            for (int i = 0; i < 300 && !File.Exists(pem); i++)
            {
                Assert.False(stub.HasExited, "SmtpStub exited");
                Thread.Sleep(100);
            }
            Assert.True(File.Exists(pem), "SmtpStub wrote no certificate");
            using (Process sync = Process.Start(new ProcessStartInfo("cert-sync", "--user \"" + pem + "\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Output is drained before WaitForExit so cert-sync cannot stall on a full pipe.
                sync.StandardOutput.ReadToEnd();
                sync.WaitForExit();
                Assert.Equal(0, sync.ExitCode);
            }
        }

        /// <summary>
        /// Binding port 0 lets the OS choose an unused port; it is read back and the listener
        /// stopped so the SmtpStub process can bind it.
        /// </summary>
        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Waiting after Kill lets the process let go of the folder before it is deleted
            // recursively.
            stub.Kill();
            stub.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }

    public class MailTests : IClassFixture<SmtpStubFixture>, IDisposable
    {
        readonly SmtpStubFixture smtp;
        readonly string eml = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".eml");

        public MailTests(SmtpStubFixture smtp)
        {
            this.smtp = smtp;
            MimeMessage message = new MimeMessage();
            message.From.Add(new MailboxAddress("送信者", "sender@example.com"));
            message.To.Add(new MailboxAddress("受信者", "receiver@example.com"));
            message.Subject = "月次報告";
            message.Body = new TextPart("plain") { Text = "報告書を送ります。" };
            message.WriteTo(eml);
            // The folder is shared by every test in the class, so old mails are removed here or
            // SavedMessage's Single would see more than one.
            foreach (string saved in Directory.GetFiles(smtp.Folder, "*.eml"))
            {
                File.Delete(saved);
            }
        }

        public void Dispose()
        {
            File.Delete(eml);
        }

        MimeMessage SavedMessage()
        {
            return MimeMessage.Load(Directory.GetFiles(smtp.Folder, "*.eml").Single());
        }

        [Fact]
        public void SendsSavedMailOverSslWithBcc()
        {
            // Empty sender and recipient leave the addresses from the .eml file in place, as the
            // assertions show; mode 0 is paired with the SSL port.
            string result = ExcelLib.SendMailSMTPforSSL("", "", "bcc@example.com", "localhost", SmtpStubFixture.User, SmtpStubFixture.Password, smtp.SslPort, 0, eml);

            Assert.StartsWith("ok ", result);
            MimeMessage saved = SavedMessage();
            Assert.Equal("sender@example.com", saved.From.Mailboxes.Single().Address);
            Assert.Equal("receiver@example.com", saved.To.Mailboxes.Single().Address);
            Assert.Equal("月次報告", saved.Subject);
            Assert.Equal("報告書を送ります。", saved.TextBody.Trim());
            // The Bcc address is checked in X-Envelope-To, not in the To header.
            Assert.Contains("bcc@example.com", saved.Headers["X-Envelope-To"]);
        }

        [Fact]
        public void SendsOverStartTls()
        {
            IExcelLib excel = new ExcelLib();
            string result = excel.SendMailSMTPforSSL("from@example.com", "to@example.com", "", "localhost", SmtpStubFixture.User, SmtpStubFixture.Password, smtp.StartTlsPort, 1, eml);

            Assert.StartsWith("ok ", result);
            Assert.Equal("月次報告", SavedMessage().Subject);
            Assert.Equal("from@example.com", SavedMessage().From.Mailboxes.Single().Address);
            Assert.Equal("to@example.com", SavedMessage().Headers["X-Envelope-To"]);
        }

        [Fact]
        public void ReportsFailuresAndSendsNothingWithoutMailFile()
        {
            // A wrong password, mode 0 against the STARTTLS port and a missing mail file each
            // return text starting with "error", and no mail reaches the folder.
            Assert.StartsWith("error", ExcelLib.SendMailSMTPforSSL("", "", "", "localhost", SmtpStubFixture.User, "wrong", smtp.SslPort, 0, eml));
            Assert.StartsWith("error", ExcelLib.SendMailSMTPforSSL("", "", "", "localhost", SmtpStubFixture.User, SmtpStubFixture.Password, smtp.StartTlsPort, 0, eml));
            Assert.StartsWith("error", ExcelLib.SendMailSMTPforSSL("", "", "", "localhost", SmtpStubFixture.User, SmtpStubFixture.Password, smtp.SslPort, 0, eml + ".missing"));
            Assert.Empty(Directory.GetFiles(smtp.Folder, "*.eml"));
        }
    }
}
