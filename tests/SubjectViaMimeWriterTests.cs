/*
 * Checks SubjectViaMimeWriter.CreateMimeWithChangedSubject, which copies a message with its
 * Subject header replaced. The header block is rewritten with no line longer than 78 characters
 * and no trace of the old subject, even when that subject was folded or written in uppercase. The
 * body bytes must come through unchanged. MimeKit parses the result to confirm that the subject
 * decodes back to the requested text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using MimeKit;

namespace Transport.Tests
{
    public sealed class SubjectViaMimeWriterTests
    {
        /// <summary>
        /// Mixes non-ASCII letters, a surrogate pair and an accented letter. At 33 UTF-16 units per
        /// copy, three copies trimmed give 98 units, which must be encoded and folded across
        /// several lines.
        /// </summary>
        private const string Long = "\u041f\u0440\u0438\u0432\u0435\u0442 \ud83d\ude00 caf\u00e9 long subject text ";

        [Theory]
        [InlineData("Subject: old\r\nTo: a@b.c\r\n", 3)]
        [InlineData("To: a@b.c\r\nSubject: old\r\n\tolder\r\n oldest\r\n", 3)]
        [InlineData("To: a@b.c\r\n", 3)]
        [InlineData("SUBJECT: old\r\nTo: a@b.c\r\n", 0)]
        public void RewritesSubjectAndKeepsBody(string headers, int repeat)
        {
            string subject = string.Concat(Enumerable.Repeat(Long, repeat)).Trim();
            // The body starts with a Subject-like line, mixes CR and LF endings and ends with raw
            // bytes 128 to 255, to prove the writer does not parse or re-encode anything after the
            // header block.
            byte[] body = Encoding.Latin1.GetBytes("Subject: body\r\nx\ny\r\r\n\r\n")
                .Concat(Enumerable.Range(128, 128).Select(b => (byte)b)).ToArray();
            var source = new MemoryStream(Encoding.ASCII.GetBytes(headers + "\r\n").Concat(body).ToArray());

            // The result is cast to MemoryStream, which expects it to be the stream supplied by
            // the factory.
            var output = (MemoryStream)new SubjectViaMimeWriter(() => new MemoryStream()).CreateMimeWithChangedSubject(source, subject);

            byte[] bytes = output.ToArray();
            Assert.Equal(body, bytes.Skip(bytes.Length - body.Length));
            string[] head = Encoding.ASCII.GetString(bytes, 0, bytes.Length - body.Length).Split("\r\n");
            // Splitting "...\r\n\r\n" on CRLF leaves two trailing empty strings, so the header
            // block must end with exactly one blank line.
            Assert.Equal(new[] { "", "" }, head.Skip(head.Length - 2));
            Assert.DoesNotContain(head, line => line.Contains("old") || line.Length > 78);
            Assert.Contains("To: a@b.c", head);
            Assert.Equal(subject, MimeMessage.Load(new MemoryStream(bytes)).Subject);
        }
    }
}
