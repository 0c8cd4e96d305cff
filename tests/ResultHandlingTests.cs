/*
 * Checks how processing results turn into actions. The test class is its own message source and
 * stored content, and records each call as a letter in _log: U for Update, B for Block, D for
 * Delete, A for the accept callback. The emergency processors for antivirus and antispam are
 * tested with Drop and Accept, and each must add exactly one BlockedEmergency status header, both
 * in the change set and on the message after ApplyTo.
 */
using System;
using Enterprise.Common.Localizing;
using Enterprise.Common.Mailing;
using InterceptorContext;
using InterceptorContext.MessageProperties;
using Microsoft.Exchange.Data.Transport;
using Transport.AgentFactories;
using Transport.Antispam;
using Transport.Antispam.Routing;
using Transport.Antivirus;

namespace Transport.Tests
{
    public sealed class ResultHandlingTests : IMessageSource, IStoredMessageContent
    {
        private string _log = "";

        Guid IStoredMessageContent.Id => Guid.Empty;
        long IStoredMessageContent.Size => 0;
        void IStoredMessageContent.Update() => _log += "U";
        void IMessageSource.Block() => _log += "B";
        void IMessageSource.Delete() => _log += "D";
        void IDisposable.Dispose()
        {
        }

        [Theory]
        [InlineData(FilterAction.Accept, true, "UA")]
        [InlineData(FilterAction.Accept, false, "A")]
        [InlineData(FilterAction.Block, true, "AB")]
        [InlineData(FilterAction.Drop, false, "AD")]
        public void HandlesAction(FilterAction action, bool update, string expected)
        {
            var changes = new AntispamTransportMessageChangedPropertySet { UpdateContent = update };
            var result = new MessageProcessingResult<AntispamTransportMessageChangedPropertySet>(changes, new ProcessResult(action));

            new MessageProcessingResultHandler().Handle(result, null, () => _log += "A", this, this);

            Assert.Equal(expected, _log);
        }

        [Fact]
        public void EmergencyAntivirusDropsWithStatus()
        {
            MailItem item = Mail.Item("Subject: s\r\n\r\nb\r\n");
            var message = new AntivirusTransportMessage(new MailItemAdapter(item, Mail.Log), "mx", "RENVILIA", new BodyPart[0]);
            var request = new AntivirusTransportProcessorRequest(Guid.NewGuid(), new AntivirusTransportMessageProperties(message));

            var result = new EmergencyAntivirusTransportProcessor(FilterAction.Drop, () => new ResourceProvider()).Process(request);

            Assert.Equal(FilterAction.Drop, result.ProcessResult.Action);
            // ApplyTo writes the change set onto the message, so the status header can be checked
            // on the raw item.
            result.ModifiedProperties.ApplyTo(message);
            AssertStatus(item, "X-RENVILIA-Antivirus-Status", result.ModifiedProperties);
        }

        [Fact]
        public void EmergencyAntispamAcceptsWithStatus()
        {
            MailItem item = Mail.Item("Subject: s\r\n\r\nb\r\n");
            var message = new RoutingAntispamMessage(new MailItemAdapter(item, Mail.Log), "mx", "h", "1.2.3.4",
                new Guid[0], new AntispamMessageAttachment[0], 9, false);
            var request = new AntispamTransportProcessorRequest(Guid.NewGuid(), new AntispamTransportMessageProperties(message));

            var result = new EmergencyAntispamTransportProcessor(FilterAction.Accept, () => new ResourceProvider()).Process(request);

            Assert.Equal(FilterAction.Accept, result.ProcessResult.Action);
            result.ModifiedProperties.ApplyTo(message);
            AssertStatus(item, "X-RENVILIA-Antispam-Status", result.ModifiedProperties);
        }

        private static void AssertStatus(MailItem item, string name, TransportMessageChangedPropertySet changes)
        {
            // Exactly one added header in the change set, and exactly one header of that name on
            // the message, means applying the changes did not duplicate it.
            var added = Assert.Single(changes.AddedHeaders);
            Assert.Equal(name + ": BlockedEmergency", added.Name + ": " + added.Value);
            Assert.Equal("BlockedEmergency", Assert.Single(item.Message.MimeDocument.RootPart.Headers.FindAll(name)).Value);
        }
    }
}
