/*
 * Request and result shapes for the antispam and antivirus processors. A request pairs the stored
 * content id with a property snapshot that the processor may edit, and a result returns the
 * verdict with the change set to apply. The fallback processors implement these interfaces by
 * forwarding the request to the remote or the emergency processor.
 */
using System;
using InterceptorContext.MessageProperties;

namespace InterceptorContext
{
    public interface IAntispamTransportProcessor
    {
        AntispamTransportProcessorResult Process(AntispamTransportProcessorRequest processorRequest);
    }

    public interface IAntivirusTransportProcessor
    {
        AntivirusTransportProcessorResult Process(AntivirusTransportProcessorRequest processorRequest);
    }

    public sealed class AntispamTransportProcessorRequest
    {
        /// <summary>
        /// The fallback processors pass the same request object unchanged to the remote or the
        /// emergency processor.
        /// </summary>
        public AntispamTransportProcessorRequest(Guid contentId, AntispamTransportMessageProperties propertySet)
        {
            ContentId = contentId;
            PropertySet = propertySet;
        }

        public Guid ContentId { get; }
        public AntispamTransportMessageProperties PropertySet { get; }
    }

    public sealed class AntispamTransportProcessorResult
    {
        public AntispamTransportProcessorResult(ProcessResult processResult, AntispamTransportMessageChangedPropertySet modifiedProperties)
        {
            ProcessResult = processResult;
            ModifiedProperties = modifiedProperties;
        }

        public ProcessResult ProcessResult { get; }
        public AntispamTransportMessageChangedPropertySet ModifiedProperties { get; }
    }

    public sealed class AntivirusTransportProcessorRequest
    {
        public AntivirusTransportProcessorRequest(Guid contentId, AntivirusTransportMessageProperties propertySet)
        {
            ContentId = contentId;
            PropertySet = propertySet;
        }

        public Guid ContentId { get; }
        public AntivirusTransportMessageProperties PropertySet { get; }
    }

    public sealed class AntivirusTransportProcessorResult
    {
        /// <summary>
        /// Same shape as the antispam result, but the antivirus change set also carries the stamp
        /// and the attachment edits.
        /// </summary>
        public AntivirusTransportProcessorResult(ProcessResult processResult, AntivirusTransportMessageChangedPropertySet modifiedProperties)
        {
            ProcessResult = processResult;
            ModifiedProperties = modifiedProperties;
        }

        public ProcessResult ProcessResult { get; }
        public AntivirusTransportMessageChangedPropertySet ModifiedProperties { get; }
    }
}
