using System;
using System.IO;
using System.Security.Principal;
using Obrotro.Authentication.UserCredentialServices;
using Obrotro.Authentication.UserCredentialServices.Pipes;
using Obrotro.Authentication.UserCredentialServices.Tracing;

namespace Obrotro.Authentication.VirtualSmartcard.Agent
{
    /// <summary>
    /// VSC algorithm for crafting pipe SDDL:
    ///
    ///     Allow {current user sid} {generic read, generic write, read attributes, write attributes, synchronize}
    ///     Mandatory Integrity Label = Set Low integrity
    ///
    /// </summary>
    public class CspPipeService : NamedPipeService
    {
        /// <summary>
        /// One pipe per session. For example, session 3 gives "Obrotro_VirtualSmartcard_Agent_3".
        /// </summary>
        private const string PipeNameTemplate = "Obrotro_VirtualSmartcard_Agent_{0}";

        /// <summary>
        /// Maximum number of concurrent pipe instances.
        /// </summary>
        private const int MaxConcurrentInstances = 10;
        private const string TracingTag = "VSCA";

        /// <summary>
        /// SDDL with ALL APPLICATION PACKAGES (AC) added to DACL from original template.
        /// </summary>
        private const string PipeSddlTemplate = "D:(A;;0x1f019f;;;{0})(A;;0x1f019f;;;AC)S:(ML;;NW;;;LW)";

        /// <summary>
        /// SDDL from original template.
        /// </summary>
        private const string PipeSddlTemplateWin7 = "D:(A;;0x1f019f;;;{0})S:(ML;;NW;;;LW)";

        private readonly string _pipeName;
        private readonly int _agentSessionId;
        private readonly string _pipeSddl;

        public CspPipeService() : base(TracingTag, null, 1)
        {
            _agentSessionId = Utils.GetSessionId();
            // The session id is read once here and passed to each NamedPipeSession for its caller
            // checks.
            _pipeName = string.Format(PipeNameTemplate, _agentSessionId);
            base.SetPipeName(_pipeName);
            _pipeSddl = GetSddl();

            SecurityLoggingBase<CdfModule>.TraceInformation("CspPipeService::Start Opening Pipe [{0}] with ACL [{1}] OS Version [{2}]", _pipeName, _pipeSddl, Environment.OSVersion.Version);
        }

        protected override IPipeInstance CreatePipeInstance()
        {
            // Up to 10 pipe instances can serve clients at the same time.
            return new NativeNamedPipeServerStream(_pipeName, MaxConcurrentInstances, _pipeSddl);
        }

        protected override void HandleMessage(IPipeInstance pipeInstance)
        {
            var stream = (NativeNamedPipeServerStream)pipeInstance;

            var message = NamedPipeMessage.Deserialize(stream);

            var session = new NamedPipeSession(stream, message, _agentSessionId);

            // CheckCaller runs while impersonating the client and before Process, so a rejected
            // caller never reaches the handler.
            stream.RunAsClient(session.CheckCaller);

            session.Process();
        }

        protected override void SendNoOp(Stream stream)
        {
            new NopMessage().Serialize(stream);
        }

        private static bool IsWin7()
        {
            // Versions below 6.2 are Windows 7 and earlier, which have no ALL APPLICATION PACKAGES
            // SID, so the AC entry is left out there.
            return Environment.OSVersion.Version < new Version(6, 2);
        }

        private static string GetSddl()
        {
            using (var current = WindowsIdentity.GetCurrent())
            {
                // The DACL grants access to the user account the agent runs as.
                return string.Format(IsWin7() ? PipeSddlTemplateWin7 : PipeSddlTemplate, current.User.Value);
            }
        }
    }
}
