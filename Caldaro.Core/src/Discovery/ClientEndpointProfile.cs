using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using Caldaro.Core.Configuration;

namespace Caldaro.Core.Discovery
{
    public static class ClientEndpointProfile
    {
        /// <summary>Root directory origin, trailing slash included, no path, query or fragment.</summary>
        public const string ProductionOrigin = "https://api.service.example/";
        /// <summary>Local developer origin served over a private LAN address.</summary>
        public const string DebugOrigin = "http://192.168.1.151:3001/";
        public const string StagingOrigin = "https://api-staging.service.example/";

        /// <summary>Exact address of the signed directory.</summary>
        internal const string DiscoveryAddress = "https://service.example/client/endpoints.json";

        public static bool IsDebug
        {
            get
            {
#if CALDARO_DEBUG
                return true;
#else
                return false;
#endif
            }
        }

        public static bool IsStaging
        {
#if CALDARO_STAGING
            get { return true; }
#else
            get { return false; }
#endif
        }

        public static bool UsesProductionDiscovery { get { return !IsDebug && !IsStaging; } }
        public static string Name
        {
            get
            {
                return IsStaging ? "Staging" : (IsDebug ? "Debug (local test)" : "Production");
            }
        }

        /// <summary>
        /// The endpoint this build talks to before any signed directory exists. A Debug build takes
        /// its origin from the CALDARO_DEBUG_ORIGIN environment variable when that is set, so a
        /// local test can point it at this machine.
        /// </summary>
        public static string InitialOrigin
        {
            get { return IsStaging ? StagingOrigin : (IsDebug ? Environment.GetEnvironmentVariable("CALDARO_DEBUG_ORIGIN") ?? DebugOrigin : ProductionOrigin); }
        }

        /// <summary>
        /// Rejects a retained endpoint list that belongs to another server environment.
        /// </summary>
        internal static void ValidateRetainedEndpoints(string[] endpoints, bool staging)
        {
            if (endpoints == null) return;
            bool isStaging = Array.Exists(endpoints, delegate(string value) { return string.Equals(value, StagingOrigin, StringComparison.OrdinalIgnoreCase); });
            if ((staging && (endpoints.Length != 1 || !isStaging)) ||
                (!staging && isStaging))
                throw new ConfigurationException("This installation belongs to another server environment. Preserve its configuration, credentials and jobs; use a fresh Windows test environment for staging.");
        }

        internal static EndpointDocumentValidator CreateValidator()
        {
            var fields = DirectoryJson.ReadObject(ReadResource("production-key.json"), 2048,
                "key_id", "modulus_base64", "exponent_base64");
            return new EndpointDocumentValidator(DirectoryJson.String(fields, "key_id", 64),
                Convert.FromBase64String(DirectoryJson.String(fields, "modulus_base64", 512)),
                Convert.FromBase64String(DirectoryJson.String(fields, "exponent_base64", 8)));
        }
        internal static EndpointDocument Baseline(EndpointDocumentValidator validator)
        { return validator.Validate(ReadResource("baseline.json")); }
        internal static HttpClient CreateHttpClient()
        {
            var client = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false,
                Credentials = null, AutomaticDecompression = DecompressionMethods.None
            });
            client.Timeout = Timeout.InfiniteTimeSpan;
            return client;
        }
        private static byte[] ReadResource(string name)
        {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Caldaro.Discovery." + name))
            using (var buffer = new MemoryStream())
            {
                if (stream == null) throw new InvalidOperationException("The compiled endpoint trust material is missing.");
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }
    }
}
