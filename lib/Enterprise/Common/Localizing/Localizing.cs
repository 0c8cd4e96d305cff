/*
 * Reads named strings from the embedded resource set, always for the invariant culture, and offers
 * one typed accessor for each key in use. The accessors that take arguments fill a format string
 * taken from the resources.
 */
using System.Globalization;
using System.Resources;

namespace Enterprise.Common.Localizing
{
    public interface IResourceProvider
    {
        string GetString(string name);
    }

    public sealed class ResourceProvider : IResourceProvider
    {
        /// <summary>
        /// Built once per process and shared by every provider instance; the base name must match
        /// the embedded resource's full name.
        /// </summary>
        private static readonly ResourceManager Resources =
            new ResourceManager("Enterprise.Common.Localizing.Resources", typeof(ResourceProvider).Assembly);

        public string GetString(string name)
        {
            // The culture is fixed to invariant, so output never varies with the server's locale;
            // a missing key is raised as a ContractViolationException that names the key.
            return Resources.GetString(name, CultureInfo.InvariantCulture)
                .GetNotNull(() => new ContractViolationException("Missing resource string " + name));
        }
    }

    public static class ResourceProviderExtensions
    {
        public static string GetString_Server_ConnectionLost(this IResourceProvider provider)
        {
            return provider.GetString("Server_ConnectionLost");
        }

        public static string GetString_Antispam_NewHeaderName_InterceptorStatus(this IResourceProvider provider)
        {
            return provider.GetString("Antispam_NewHeaderName_InterceptorStatus");
        }

        public static string GetString_Antivirus_NewHeaderName_InterceptorStatus(this IResourceProvider provider)
        {
            return provider.GetString("Antivirus_NewHeaderName_InterceptorStatus");
        }

        public static string GetString_Interceptor_Transport_Antispam_Exception(this IResourceProvider provider, string exception, string subject)
        {
            // The exception text fills placeholder 0 and the subject fills placeholder 1 of the
            // stored format string.
            return string.Format(provider.GetString("Interceptor_Transport_Antispam_Exception"), exception, subject);
        }

        public static string GetString_Interceptor_Transport_Antivirus_Exception(this IResourceProvider provider, string exception, string subject)
        {
            return string.Format(provider.GetString("Interceptor_Transport_Antivirus_Exception"), exception, subject);
        }

        public static string GetString_Antivirus_StampVendorName(this IResourceProvider provider)
        {
            return provider.GetString("Antivirus_StampVendorName");
        }
    }
}
