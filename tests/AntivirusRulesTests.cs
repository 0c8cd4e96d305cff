/*
 * Checks three antivirus rules in isolation. It covers reading this vendor's stamp from
 * X-MS-Exchange-Organization-AVStamp-Mailbox headers and how setting the stamp rewrites those
 * headers. It also checks which ".ico" names are kept off an attachment removal list. Messages are
 * built from '|'-separated stamp values, one header per value, and wrapped with vendor "RENVILIA".
 */
using System;
using System.Linq;
using InterceptorContext.MessageProperties;
using Transport.AgentFactories;
using Transport.Antivirus;

namespace Transport.Tests
{
    public sealed class AntivirusRulesTests
    {
        private const string Stamp = "X-MS-Exchange-Organization-AVStamp-Mailbox";

        private static AntivirusTransportMessage Message(string stamps, out MailItemAdapter item)
        {
            // "A|B" becomes two stamp headers, in the given order, ahead of the Subject line.
            string headers = string.Concat(stamps.Split('|').Select(stamp => Stamp + ": " + stamp + "\r\n"));
            item = new MailItemAdapter(Mail.Item(headers + "Subject: s\r\n\r\nb\r\n"), Mail.Log);
            return new AntivirusTransportMessage(item, "mx", "RENVILIA", new BodyPart[0]);
        }

        [Theory]
        [InlineData("RENVILIA;5;0;0", 5u)]
        [InlineData("OTHER;7;0;0", 0u)]
        [InlineData("RENVILIA;x;0;0", 0u)]
        public void ReadsOwnStamp(string stamps, uint expected)
        {
            Assert.Equal(expected, Message(stamps, out _).AntivirusStamp);
        }

        [Theory]
        [InlineData(3u, "RENVILIA;3;0;0")]
        [InlineData(0u, "")]
        [InlineData(5u, "OTHER;7;0;0|RENVILIA;5;0;0")]
        public void WritesStamp(uint value, string expected)
        {
            AntivirusTransportMessage message = Message("OTHER;7;0;0|RENVILIA;5;0;0", out MailItemAdapter item);

            message.AntivirusStamp = value;

            Assert.Equal(expected, string.Join("|", item.Message.Headers.FindAll(Stamp).Select(header => header.Value)));
        }

        [Theory]
        [InlineData("a.pdf|a.pdf.ICO", "a.pdf", "a.pdf")]
        [InlineData("a.pdf|a.pdf.ico", "A.PDF.ICO", "a.pdf|a.pdf.ico")]
        [InlineData("a.ico", "", "a.ico")]
        [InlineData("a.pdf", "", "a.pdf")]
        public void SparesOutlookIcons(string toRemove, string original, string expected)
        {
            string[] result = AttachmentsHelper.GetAttachmentsClearedOfOutlookIcoAttachments(
                toRemove.Split('|'), original.Split('|', StringSplitOptions.RemoveEmptyEntries));

            Assert.Equal(expected, string.Join("|", result));
        }
    }
}
