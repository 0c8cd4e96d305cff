/*
 * Settings and small shared types for the interceptor agents: where the scanning service and the
 * object store are found, the names of the delay counters, and data holders for attachments and
 * headers. Each setting is read from the environment on every access, so a change is seen by the
 * next read.
 */
using System;
using System.IO;
using Enterprise.Common.Localizing;

namespace Common
{
    public static class ResourcesBrandInvariantResourceProviderHelper
    {
        public static string GetString_Antivirus_StampVendorName(IResourceProvider resourceProvider)
        {
            // A static form of the resource accessor, for callers that hold only a provider.
            return resourceProvider.GetString_Antivirus_StampVendorName();
        }
    }
}

namespace Common.Configuration
{
    /// <summary>
    /// Settings from environment variables, with working defaults.
    /// </summary>
    public static class InterceptorConfiguration
    {
        /// <summary>host:port of the scanning service.</summary>
        public static string ServiceAddress => Environment.GetEnvironmentVariable("RENVILIA_SERVICE") ?? "localhost:7340";

        /// <summary>The object store's folder, shared with the scanning service.</summary>
        public static string ObjectStorePath => Environment.GetEnvironmentVariable("RENVILIA_OBJECT_STORE") ?? Path.Combine(Path.GetTempPath(), "renvilia-object-store");
    }
}

namespace Common.PerformanceCounters
{
    public static class InterceptorCounterDescriptors
    {
        /// <summary>
        /// These strings become the names given to the stopwatch counters.
        /// </summary>
        public const string TransportAntivirus = "Transport Antivirus Delay";
        public const string TransportAntispam = "Transport Antispam Delay";
    }
}

namespace Common.Emailing
{
    public sealed class AntivirusMessageAttachment
    {
        public AntivirusMessageAttachment(string fileName, long size)
        {
            FileName = fileName;
            Size = size;
        }

        public string FileName { get; }
        public long Size { get; }
    }

    public sealed class MessageHeader
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// An enum with a single status value.
    /// </summary>
    public enum InterceptorStatus
    {
        BlockedEmergency
    }
}
