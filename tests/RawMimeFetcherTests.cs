/*
 * Checks which bytes the antispam stored-content factory writes to the object store. It should
 * write the message exactly as received, even after the live MIME is overwritten, or the Base64
 * frontend header block in place of the received headers. Mail provides shared helpers that turn
 * text into a MailItem and streams back into text through Latin1, so bytes round-trip one to one.
 * Stored runs the factory against a fresh FileObjectStore and reads the stored object back by its
 * Id.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Enterprise.Common.Logging;
using Enterprise.ObjectStore;
using InterceptorContext;
using Microsoft.Exchange.Data.Transport;
using Transport.AgentFactories;

namespace Transport.Tests
{
    internal static class Mail
    {
        internal static readonly IComponentLogger Log = new ComponentLogger<EventSeverity>("test");

        internal static MailItem Item(string eml)
        {
            return new MailItem(new MemoryStream(Encoding.Latin1.GetBytes(eml)), DeliveryMethod.Smtp);
        }

        internal static string Text(Stream stream)
        {
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            // Latin1 decoding turns each byte into exactly one character, so equality with the
            // input string means byte equality.
            return Encoding.Latin1.GetString(copy.ToArray());
        }
    }

    public sealed class RawMimeFetcherTests
    {
        private const string H = "X-RENVILIA-Antispam-Frontend-Serialized-Headers";
        /// <summary>
        /// Holds two non-ASCII bytes, a blank line, extra spaces and a bare LF. Each repeat is 12
        /// bytes, so 1000 repeats give a 12000-byte body.
        /// </summary>
        private const string Body = "b\u00e9\u00ff\r\n\r\n  x \n";

        private static string Stored(MailItem item)
        {
            // Each call uses its own folder, so content IDs from earlier calls cannot collide.
            var store = new FileObjectStore(Path.Combine(Path.GetTempPath(), "rmf-" + Guid.NewGuid()));
            var factory = new StoredMultipartMessageContentFactory(Mail.Log, () => store, false);
            using (IAntispamStoredMessageContent content = factory.Create(new MailItemAdapter(item, Mail.Log)))
            using (IStoreObject stored = store.OpenObject(content.Id))
            {
                return Mail.Text(stored.Stream);
            }
        }

        [Theory]
        [InlineData(1)]
        [InlineData(1000)]
        public void StoresReceivedBytesNotCurrentMime(int bodies)
        {
            string received = "From:  a@b.c\r\nSubject:   s\r\n\r\n" + string.Concat(Enumerable.Repeat(Body, bodies));
            MailItem item = Mail.Item(received);
            // Overwrites the live MIME before storing, to prove the factory uses the received
            // bytes and not the current content.
            using (Stream write = item.GetMimeWriteStream())
            {
                write.Write(Encoding.ASCII.GetBytes("Subject: other\r\n\r\nnew\r\n"));
            }

            Assert.Equal(received, Stored(item));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FrontendHeadersReplaceReceivedOnesAndGo(bool valid)
        {
            const string head = "From: f@g.h\r\nSubject: front\r\n\r\n";
            string value = valid ? Convert.ToBase64String(Encoding.ASCII.GetBytes(head)) : "#not base64#";
            MailItem item = Mail.Item("From: a@b.c\r\n" + H + ": " + value + "\r\nSubject: s\r\n\r\n" + Body);

            // Must run before the current MIME is read, because creating the stored content is
            // what removes the frontend header from the live message.
            string stored = Stored(item);

            string current = Mail.Text(item.GetMimeReadStream());
            // Invalid Base64 falls back to storing the current MIME, which already lacks the
            // header.
            Assert.Equal(valid ? head + Body : current, stored);
            Assert.DoesNotContain(H, current);
        }
    }
}
