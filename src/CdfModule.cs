namespace Obrotro.Authentication.VirtualSmartcard.Agent
{
    using System.ComponentModel;

    using Obrotro.Authentication.UserCredentialServices.Pipes;
    using Obrotro.Authentication.UserCredentialServices.Tracing;
    using Obrotro.Xaxd.Cdf.Net;

    /// <summary>
    ///     Obrotro Tracing Init
    /// </summary>
    /// <remarks>
    ///     Overrides TraceModule base class to provide specialized credential services
    ///     Obrotro.Authentication.VirtualSmartcard - Component Group
    ///     82BF7409-5281-46E0-A7DC-178554A0D5AF - This is the GUID associated with our module
    /// </remarks>
    [RunInstaller(true)]
    [TracingModule("Obrotro.Authentication.VirtualSmartcard", "82BF7409-5281-46E0-A7DC-178554A0D5AF")]
    [LoggingSettings(
        DefaultEventSourceName = "Obrotro.Authentication.VirtualSmartcard",
        LogFileKey = "Obrotro.Authentication.VirtualSmartcard.LogFileName",
        EventSourceKey = "Obrotro.Authentication.VirtualSmartcard.SystemLog")]
    public class CdfModule : TraceModule
    {
    }
}
