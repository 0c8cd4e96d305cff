/*
 * Drives the transport agents end to end. Each test builds a MailItem from raw MIME, creates an
 * agent from one of the factories, raises a single SMTP or routing event on it, and then checks
 * the event source, the message headers, the rewritten MIME, the quarantine folder or the captured
 * error log. The constructor picks a free loopback port and publishes it, together with a fresh
 * store folder, through environment variables. It then starts ScanningServer at that address and
 * redirects Console.Error. Dispose restores the error stream and disposes the server. A new agent
 * is created for every raised event, so no agent state carries over between calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using ScanningService;
using Transport.AgentFactories;

namespace Transport.Tests
{
    /// <summary>
    /// Each test starts from a factory the host loads, against the scanning service
    /// stand-in, which every test starts on its own port and store folder.
    /// </summary>
    public sealed class AgentTests : IDisposable
    {
        /// <summary>
        /// Standard antivirus test signature. The scanning service treats any part containing it as
        /// infected, so the test below uses it both as an attachment and inline in a body.
        /// </summary>
        private const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
        /// <summary>
        /// Standard anti-spam test string. Messages containing it are classed as spam; the clean
        /// messages use plain text instead.
        /// </summary>
        private const string Gtube = "XJS*C4JDBQADN1.NSBN3*2IDNEN*GTUBE-STANDARD-ANTI-UBE-TEST-EMAIL*C.34X";

        /// <summary>
        /// One folder per test instance keeps quarantine files apart, so the Single() reads of the
        /// quarantine folder see only the file written by the current test.
        /// </summary>
        private readonly string _store = Path.Combine(Path.GetTempPath(), "renvilia-tests-" + Guid.NewGuid());
        private readonly SmtpServer _smtpServer = new SmtpServer("mx1", new[] { "example.com" });
        /// <summary>
        /// Collects everything the agents write to Console.Error, so tests can assert on warning
        /// and error lines.
        /// </summary>
        private readonly StringWriter _log = new StringWriter();
        private readonly TextWriter _error = Console.Error;
        private readonly ScanningServer _service;

        public AgentTests()
        {
            // Binding to port 0 lets the OS choose a free port. The listener is stopped at once so
            // ScanningServer can bind the same port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var address = "localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The agents get the service address and the store folder from these variables.
            // Because the constructor runs again for every test, this also undoes the store change
            // made in HandlerFailuresAreLoggedWithTheLocalizedMessage.
            Environment.SetEnvironmentVariable("RENVILIA_SERVICE", address);
            Environment.SetEnvironmentVariable("RENVILIA_OBJECT_STORE", _store);
            _service = new ScanningServer(address, _store);
            _service.Start();
            // Redirected only after setup, so anything logged while raising events lands in _log.
            Console.SetError(_log);
        }

        public void Dispose()
        {
            // Restored first so later output goes back to the real stream even if disposing the
            // server throws.
            Console.SetError(_error);
            _service.Dispose();
        }

        [Fact]
        public void SmtpAntispamScansTheMessageAsFirstReceived()
        {
            var clean = Mail("Subject: hi", "hello");
            Assert.Null(EndOfData(clean).RejectedWith);
            Assert.Equal("mx1", Header(clean, "X-RENVILIA-Antispam-Server"));

            // A full header block, ending in a blank line, encoded as Base64. When present, the
            // quarantined copy uses these headers in place of the received ones.
            var frontendHeaders = Convert.ToBase64String(Encoding.ASCII.GetBytes("X-Received-By: frontend\r\nSubject: win\r\n\r\n"));
            var spam = Mail("Subject: win\r\nX-RENVILIA-Antispam-Frontend-Serialized-Headers: " + frontendHeaders, Gtube);
            // Spam on an SMTP session is rejected with a permanent 5.7.1 reply. The serialized
            // header is also stripped from the live message.
            Assert.StartsWith("550 5.7.1", EndOfData(spam).RejectedWith.ToString());
            Assert.Null(Header(spam, "X-RENVILIA-Antispam-Frontend-Serialized-Headers"));
            var quarantined = File.ReadAllText(Directory.GetFiles(Path.Combine(_store, "quarantine")).Single());
            // The quarantined copy is the frontend header block followed directly by the received
            // body, not the headers this server saw.
            Assert.Contains("X-Received-By: frontend\r\nSubject: win\r\n\r\n" + Gtube, quarantined);

            // The same spam passes when the session carries the antispam bypass flag.
            Assert.Null(EndOfData(Mail("Subject: win", Gtube), true).RejectedWith);
        }

        [Fact]
        public void RoutingAntivirusStampsRemovesInfectedAttachmentsAndCuresBodies()
        {
            var factory = new RoutingAntivirusFilterFactory();
            var clean = Mail("Subject: hi", "hello");
            Assert.False(Submit(factory, clean).Deleted);
            // A clean message gets this server's antivirus stamp, with 1 in the second field.
            Assert.Equal("RENVILIA;1;0;0", Header(clean, "X-MS-Exchange-Organization-AVStamp-Mailbox"));

            var attached = Mail("Subject: report\r\nContent-Type: multipart/mixed; boundary=b", "--b\r\nContent-Type: text/plain\r\n\r\nsee attached\r\n"
                + "--b\r\nContent-Disposition: attachment; filename=virus.com\r\n\r\n" + Eicar + "\r\n"
                + "--b\r\nContent-Disposition: attachment; filename=notes.txt\r\n\r\nnotes\r\n--b--");
            Submit(factory, attached);
            // Only the infected attachment is removed. The notice is added after the attachments
            // that remain.
            Assert.Equal(new[] { "notes.txt", "VirusNotice.txt" }, attached.Message.Attachments.Select(attachment => attachment.FileName));
            Assert.Equal("[Virus] report", attached.Message.Subject);

            var infected = Mail("Subject: read this", "hello\r\n" + Eicar);
            Submit(factory, infected);
            Assert.DoesNotContain(Eicar, Mime(infected));
            // Prefixing the subject makes the agent rewrite it as a UTF-8 Base64 encoded-word.
            Assert.Contains("Subject: =?utf-8?B?", Mime(infected));
            Assert.Equal("[Virus] read this", infected.Message.Subject);
        }

        [Fact]
        public void QuarantineReleaseIsContinuedDeferredOrRescanned()
        {
            // Quarantines one spam message, whose stored copy then plays the role of a released
            // message arriving through pickup.
            EndOfData(Mail("Subject: win", Gtube));
            var released = File.ReadAllText(Directory.GetFiles(Path.Combine(_store, "quarantine")).Single());
            var factory = new RoutingAntispamFilterFactory();

            // The first submission of a released copy is deferred for one minute rather than
            // scanned.
            Assert.Equal(TimeSpan.FromMinutes(1), Submit(factory, Pickup(released)).DeferredFor);

            // Submitting the same released content again is no longer deferred. It is scanned,
            // tagged "[Spam]" and kept, both on submit and on categorize.
            var rescanned = Pickup(released);
            var source = Submit(factory, rescanned);
            Assert.Null(source.DeferredFor);
            Assert.False(source.Deleted);
            Assert.Equal("[Spam] win", rescanned.Message.Subject);
            Assert.False(Categorize(factory, rescanned).Deleted);

            // A quarantine ID the store does not know gets neither deferral nor tagging, so the
            // subject stays "win".
            var unknown = Pickup("X-RENVILIA-QuarantineId: " + Guid.NewGuid() + "\r\nSubject: win\r\n\r\n" + Gtube);
            source = Submit(factory, unknown);
            Assert.Null(source.DeferredFor);
            Assert.Equal("win", unknown.Message.Subject);
        }

        [Fact]
        public void RoutingAntispamDeletesOutboundSpam()
        {
            var factory = new RoutingAntispamFilterFactory();
            // Categorizing spam from Mail() deletes it, while the released copy at the earlier
            // categorize step is kept.
            Assert.True(Categorize(factory, Mail("Subject: win", Gtube)).Deleted);
            Assert.False(Categorize(factory, Mail("Subject: hi", "hello")).Deleted);
        }

        [Fact]
        public void WithTheServiceDownAntivirusDropsAntispamPassesAndReputationSkips()
        {
            // Stops the service so every agent below runs in its emergency mode.
            _service.Dispose();

            var spam = Mail("Subject: win", Gtube);
            Assert.Null(EndOfData(spam).RejectedWith);
            // With no service, SMTP antispam lets spam through and only marks its status.
            Assert.Equal("BlockedEmergency", Header(spam, "X-RENVILIA-Antispam-Status"));

            var message = Mail("Subject: hi", "hello");
            // Antivirus is stricter: even a clean message is deleted when it cannot be scanned.
            Assert.True(Submit(new RoutingAntivirusFilterFactory(), message).Deleted);
            Assert.Equal("BlockedEmergency", Header(message, "X-RENVILIA-Antivirus-Status"));

            var quarantineId = Guid.NewGuid();
            var released = Pickup("X-RENVILIA-QuarantineId: " + quarantineId + "\r\nSubject: win\r\n\r\n" + Gtube);
            Assert.Null(Submit(new RoutingAntispamFilterFactory(), released).DeferredFor);
            Assert.Contains("Warning: Server is not accessible. Message " + quarantineId + " was skipped.", _log.ToString());
        }

        [Fact]
        public void HandlerFailuresAreLoggedWithTheLocalizedMessage()
        {
            var factory = new RoutingAntivirusFilterFactory();
            // The subject uses an unknown charset, so the agent fails. The warning shows an empty
            // subject.
            Submit(factory, Mail("Subject: =?x-unknown?B?aGk=?=", "hello"));
            Assert.Contains("Warning: Antivirus transport agent failed to process the message \"\"", _log.ToString());

            // Points the agents at a store folder the server does not use, which makes antivirus
            // processing fail with an Error line but still keeps the message.
            Environment.SetEnvironmentVariable("RENVILIA_OBJECT_STORE", _store + "-elsewhere");
            var message = Mail("Subject: hi", "hello");
            Assert.False(Submit(new RoutingAntivirusFilterFactory(), message).Deleted);
            Assert.Contains("Error: Antivirus transport agent failed to process the message \"hi\"", _log.ToString());
        }

        private static MailItem Mail(string headers, string body)
        {
            // Prepends fixed From and To lines, then adds the caller's headers, a blank line and
            // the body, so every message is addressed into example.com.
            return Receive("From: a@example.org\r\nTo: b@example.com\r\n" + headers + "\r\n\r\n" + body + "\r\n", DeliveryMethod.Smtp);
        }

        private static MailItem Pickup(string mime)
        {
            // A File delivery method makes the item look like a message picked up from disk, which
            // is how released quarantine copies are fed back in.
            return Receive(mime, DeliveryMethod.File);
        }

        private static MailItem Receive(string mime, DeliveryMethod deliveryMethod)
        {
            // Latin1 maps each character up to U+00FF to exactly one byte, so test strings become
            // the exact MIME bytes.
            return new MailItem(new MemoryStream(Encoding.Latin1.GetBytes(mime)), deliveryMethod);
        }

        private ReceiveMessageEventSource EndOfData(MailItem mailItem, bool antispamBypass = false)
        {
            var source = new ReceiveMessageEventSource();
            var session = new SmtpSession("client.example.org", IPAddress.Loopback, antispamBypass);
            // The bypass flag travels on the SMTP session, not on the message.
            new SmtpAntispamFilterFactory().CreateAgent(_smtpServer).RaiseEndOfData(source, new EndOfDataEventArgs(session, mailItem));
            return source;
        }

        private SubmittedMessageEventSource Submit(RoutingAgentFactory factory, MailItem mailItem)
        {
            var source = new SubmittedMessageEventSource();
            // The returned source records what the agent asked for, such as Deleted or
            // DeferredFor.
            factory.CreateAgent(_smtpServer).RaiseSubmittedMessage(source, new QueuedMessageEventArgs(mailItem));
            return source;
        }

        private CategorizedMessageEventSource Categorize(RoutingAgentFactory factory, MailItem mailItem)
        {
            var source = new CategorizedMessageEventSource();
            factory.CreateAgent(_smtpServer).RaiseCategorizedMessage(source, new QueuedMessageEventArgs(mailItem));
            return source;
        }

        private static string Header(MailItem mailItem, string name)
        {
            // Reads only the first matching root-part header, and returns null when the header is
            // absent.
            var header = mailItem.Message.MimeDocument.RootPart.Headers.FindFirst(name);
            return header == null ? null : header.Value;
        }

        private static string Mime(MailItem mailItem)
        {
            // Reads the current MIME, after any agent rewrite, with the same one-byte mapping used
            // to build it.
            using (var reader = new StreamReader(mailItem.GetMimeReadStream(), Encoding.Latin1))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
