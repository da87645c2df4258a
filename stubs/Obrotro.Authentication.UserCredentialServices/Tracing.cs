// Stand-in for the tracing part of the maker's library Obrotro.Authentication.UserCredentialServices
// and its CDF module base (Obrotro.Xaxd.Cdf.Net). Only the members the agent calls are here; they
// write through System.Diagnostics.Trace.
namespace Obrotro.Authentication.UserCredentialServices.Tracing
{
    using System;
    using System.Diagnostics;
    using System.Globalization;

    using Obrotro.Xaxd.Cdf.Net;

    /// <summary>
    /// Static trace writer for the component that the module type names.
    /// </summary>
    /// <typeparam name="T">The component's trace module.</typeparam>
    public class SecurityLoggingBase<T> where T : TraceModule
    {
        /// <summary>
        /// Protected constructor, for static writers that derive from this class.
        /// </summary>
        protected SecurityLoggingBase()
        {
        }

        public static void TraceInformation(string format, params object[] args)
        {
            Trace.TraceInformation(Format(format, args));
        }

        public static void TraceWarning(string format, params object[] args)
        {
            Trace.TraceWarning(Format(format, args));
        }

        public static void TraceError(string format, params object[] args)
        {
            Trace.TraceError(Format(format, args));
        }

        /// <summary>
        /// Writes a security event, with its event id as the trace category.
        /// </summary>
        public static void TraceSecurity(int eventId, string format, params object[] args)
        {
            Trace.WriteLine(Format(format, args), "Security event " + eventId);
        }

        private static string Format(string format, object[] args)
        {
            return args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
        }
    }

    /// <summary>
    /// Security event ids of the virtual smart card.
    /// </summary>
    public static class TracingEvent
    {
        public const int VirtualSmartcardRequestFailed = 300;
        public const int VirtualSmartcardConsentDenied = 301;
        public const int VirtualSmartcardConsentGranted = 302;
        public const int VirtualSmartcardCryptoOperationFailed = 303;
    }

    /// <summary>
    /// Names the event source and the settings keys of a component's log.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class LoggingSettingsAttribute : Attribute
    {
        public string DefaultEventSourceName { get; set; }

        public string LogFileKey { get; set; }

        public string EventSourceKey { get; set; }
    }
}

namespace Obrotro.Xaxd.Cdf.Net
{
    using System;
    using System.Configuration.Install;

    /// <summary>
    /// Base of a component's trace module; an installer, so that installing the component sets up
    /// its trace provider.
    /// </summary>
    public class TraceModule : Installer
    {
    }

    /// <summary>
    /// Names a trace module and its provider GUID.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TracingModuleAttribute : Attribute
    {
        public TracingModuleAttribute(string name, string guid)
        {
            Name = name;
            Guid = new Guid(guid);
        }

        public string Name { get; private set; }

        public Guid Guid { get; private set; }
    }
}
