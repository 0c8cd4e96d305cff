/*
 * Carries a message's properties to a processor and carries its edits back. A property snapshot is
 * copied from a live ITransportMessage and keeps the subject twice, so a later edit can be seen.
 * The processor changes the snapshot, and a changed-property set is then built from it: the set
 * works out SubjectChanged and takes the added headers and UpdateContent, and its ApplyTo writes
 * these onto a real message. The antivirus variants also carry attachment lists, the infection
 * flag and the stamp.
 */
using System;
using System.Linq;
using Common.Emailing;
using Enterprise.Common.Mailing;

namespace InterceptorContext.MessageProperties
{
    public enum BodyPartType
    {
        Unknown,
        TXT,
        HTML,
        RTF
    }

    public enum InterceptorType
    {
        Antispam,
        Antivirus,
        Routing
    }

    public sealed class BodyPart
    {
        public BodyPart(Guid id, BodyPartType bodyPartType)
        {
            Id = id;
            BodyPartType = bodyPartType;
        }

        public Guid Id { get; }
        public BodyPartType BodyPartType { get; }
    }

    public sealed class AttachmentToAddInfo
    {
        public AttachmentToAddInfo(string name, string contents)
        {
            Name = name;
            Contents = contents;
        }

        public string Name { get; }
        public string Contents { get; }
    }

    /// <summary>
    /// A copy of a message's properties that a processor may change; it crosses the wire.
    /// </summary>
    public abstract class TransportMessageProperties : ITransportMessage
    {
        protected TransportMessageProperties()
        {
            // Starts empty so AddHeaders always has an array to append to.
            AddedHeaders = new MessageHeader[0];
        }

        /// <summary>
        /// Chains to the parameterless constructor so AddedHeaders starts empty; the source
        /// message's own headers are not copied, so only headers added on this snapshot are
        /// recorded.
        /// </summary>
        protected TransportMessageProperties(ITransportMessage message) : this()
        {
            InterceptorType = message.InterceptorType;
            ServerName = message.ServerName;
            Size = message.Size;
            // Both start equal; an edit to Subject alone makes them differ, which the change set
            // reads as a changed subject.
            Subject = OriginalSubject = message.Subject;
        }

        public InterceptorType InterceptorType { get; set; }
        public string ServerName { get; set; }
        public long Size { get; set; }
        public string Subject { get; set; }
        public string OriginalSubject { get; set; }
        public MessageHeader[] AddedHeaders { get; set; }
        /// <summary>Set by a processor that changed the stored content.</summary>
        public bool UpdateContent { get; set; }

        public void AddHeaders(params MessageHeader[] headers)
        {
            // Builds a new array each time and keeps order and duplicates: two existing headers
            // plus one added gives three.
            AddedHeaders = AddedHeaders.Concat(headers).ToArray();
        }
    }

    public sealed class AntispamTransportMessageProperties : TransportMessageProperties, IAntispamTransportMessage
    {
        public AntispamTransportMessageProperties()
        {
        }

        /// <summary>
        /// The arrays are assigned by reference, so the snapshot shares them with the source
        /// message rather than holding copies.
        /// </summary>
        public AntispamTransportMessageProperties(IAntispamTransportMessage message) : base(message)
        {
            IsMessageFromQuarantine = message.IsMessageFromQuarantine;
            IsTrustedConnector = message.IsTrustedConnector;
            Attachments = message.Attachments;
            ObjectStoredMailBodyIds = message.ObjectStoredMailBodyIds;
            SessionHelloDomain = message.SessionHelloDomain;
            SessionClientAddress = message.SessionClientAddress;
            AcceptedDomains = message.AcceptedDomains;
        }

        public bool IsMessageFromQuarantine { get; set; }
        public bool IsTrustedConnector { get; set; }
        public AntispamMessageAttachment[] Attachments { get; set; }
        public Guid[] ObjectStoredMailBodyIds { get; set; }
        public string SessionHelloDomain { get; set; }
        public string SessionClientAddress { get; set; }
        public string AcceptedDomains { get; set; }
    }

    public sealed class AntivirusTransportMessageProperties : TransportMessageProperties, IAntivirusTransportMessage
    {
        public AntivirusTransportMessageProperties()
        {
        }

        public AntivirusTransportMessageProperties(IAntivirusTransportMessage message) : base(message)
        {
            AntivirusStamp = message.AntivirusStamp;
            // Body parts and attachments are copied in, but the antivirus change set built from
            // this snapshot does not take them back.
            ObjectStoredMailBodies = message.ObjectStoredMailBodies;
            AttachmentsToAdd = message.AttachmentsToAdd;
            HasInfectedAttachmentsThatShouldBeRemoved = message.HasInfectedAttachmentsThatShouldBeRemoved;
            AttachmentNamesToRemove = message.AttachmentNamesToRemove;
            Attachments = message.Attachments;
        }

        public uint AntivirusStamp { get; set; }
        public BodyPart[] ObjectStoredMailBodies { get; set; }
        public AttachmentToAddInfo[] AttachmentsToAdd { get; set; }
        public bool HasInfectedAttachmentsThatShouldBeRemoved { get; set; }
        public string[] AttachmentNamesToRemove { get; set; }
        public AntivirusMessageAttachment[] Attachments { get; set; }
    }

    /// <summary>
    /// What a processor changed in a property set, to be written onto the real message.
    /// </summary>
    public abstract class TransportMessageChangedPropertySet
    {
        protected TransportMessageChangedPropertySet()
        {
            AddedHeaders = new MessageHeader[0];
        }

        /// <summary>
        /// Takes the snapshot's AddedHeaders array as is, so it holds only headers added through
        /// the snapshot.
        /// </summary>
        protected TransportMessageChangedPropertySet(TransportMessageProperties properties)
        {
            Subject = properties.Subject;
            // This is an ordinal string comparison: setting the subject to identical text counts
            // as unchanged, while "Hi" becoming "[SPAM] Hi" sets the flag.
            SubjectChanged = properties.Subject != properties.OriginalSubject;
            AddedHeaders = properties.AddedHeaders;
            UpdateContent = properties.UpdateContent;
        }

        public string Subject { get; set; }
        public bool SubjectChanged { get; set; }
        public MessageHeader[] AddedHeaders { get; set; }
        public bool UpdateContent { get; set; }

        /// <summary>
        /// The subject is left alone when it is set through MIME rewriting.
        /// </summary>
        public void ApplyTo(ITransportMessage message, bool subjectSetViaMimeRewriting = false)
        {
            if (SubjectChanged && !subjectSetViaMimeRewriting)
            {
                message.Subject = Subject;
            }

            // The message is left untouched when no headers were added.
            if (AddedHeaders.Length != 0)
            {
                message.AddHeaders(AddedHeaders);
            }
        }
    }

    public sealed class AntispamTransportMessageChangedPropertySet : TransportMessageChangedPropertySet
    {
        public AntispamTransportMessageChangedPropertySet()
        {
        }

        public AntispamTransportMessageChangedPropertySet(AntispamTransportMessageProperties properties) : base(properties)
        {
        }
    }

    public sealed class AntivirusTransportMessageChangedPropertySet : TransportMessageChangedPropertySet
    {
        public AntivirusTransportMessageChangedPropertySet()
        {
        }

        public AntivirusTransportMessageChangedPropertySet(AntivirusTransportMessageProperties properties) : base(properties)
        {
            // Of these four values, the ApplyTo below writes only AntivirusStamp; the attachment
            // names, the attachments to add and the infection flag are carried in the set but not
            // written to the message by it.
            AttachmentNamesToRemove = properties.AttachmentNamesToRemove;
            AttachmentsToAdd = properties.AttachmentsToAdd;
            HasInfectedAttachmentsThatShouldBeRemoved = properties.HasInfectedAttachmentsThatShouldBeRemoved;
            AntivirusStamp = properties.AntivirusStamp;
        }

        public string[] AttachmentNamesToRemove { get; set; }
        public AttachmentToAddInfo[] AttachmentsToAdd { get; set; }
        public bool HasInfectedAttachmentsThatShouldBeRemoved { get; set; }
        public uint AntivirusStamp { get; set; }

        /// <summary>
        /// This overloads rather than overrides the base ApplyTo. The stamp is written only when
        /// the compiler sees this type and an IAntivirusTransportMessage argument; a call through
        /// the base type, or with an ITransportMessage argument, skips it.
        /// </summary>
        public void ApplyTo(IAntivirusTransportMessage message, bool subjectSetViaMimeRewriting = false)
        {
            base.ApplyTo(message, subjectSetViaMimeRewriting);
            // Written unconditionally, so a stamp of zero also overwrites the message's stamp.
            message.AntivirusStamp = AntivirusStamp;
        }
    }
}
