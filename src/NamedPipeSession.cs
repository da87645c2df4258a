/*
 * Handles one request read from a named pipe for the virtual smart card agent. CheckCaller records
 * the client's process id and name and rejects callers whose impersonation token is absent,
 * anonymous or from another session. Process then dispatches on the message number, writes the
 * results into the message and serializes it back to the stream. Requests share a static table of
 * CspServer contexts keyed by an integer handle: an initialize request returns the ProcessSecret
 * that later certificate, sign and decrypt requests must quote. CheckCaller has to run before
 * Process, which otherwise passes process id 0 and a null name.
 */
namespace Obrotro.Authentication.VirtualSmartcard.Agent
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.Versioning;
    using System.Security.Principal;
    using System.Threading;

    using Obrotro.Authentication.UserCredentialServices;
    using Obrotro.Authentication.UserCredentialServices.Tracing;

    public class NamedPipeSession
    {
        #region Fields

        /// <summary>
        /// Shared by all sessions and indexed by ProcessSecret; the concurrent dictionary lets
        /// requests on different threads add and read entries at the same time.
        /// </summary>
        private static readonly IDictionary<int, CspServer> CspContexts = new ConcurrentDictionary<int, CspServer>();

        /// <summary>
        ///     The agent stream.
        /// </summary>
        private readonly Stream _stream;

        /// <summary>
        /// Session id of the agent's user; callers must hold a token from this same session.
        /// </summary>
        private readonly int _agentSessionId;

        /// <summary>
        ///     The message.
        /// </summary>
        private NamedPipeMessage _message;

        /// <summary>
        /// Calling process identifier 
        /// </summary>
        private int _callingProcessId;

        /// <summary>
        /// Calling process name 
        /// </summary>
        private string _callingProcessName;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="NamedPipeSession"/> class.
        /// </summary>
        /// <param name="stream">
        ///     The stream.
        /// </param>
        /// <param name="message">
        ///     The message.
        /// </param>
        public NamedPipeSession(Stream stream, NamedPipeMessage message, int agentSessionId)
        {
            _stream = stream;

            _message = message;
            _agentSessionId = agentSessionId;
        }

        #endregion

        #region Static Fields

        /// <summary>
        /// Last handle issued; Interlocked.Increment gives each initialize request a distinct value
        /// even when requests overlap.
        /// </summary>
        private static int _currentHandle;

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Checks if the caller has been allowed to access the agent from the session perspective
        /// </summary>
        /// <param name="processId">Process Id of the client</param>
        /// <param name="processName">Process name of the client</param>
        [ResourceConsumption(ResourceScope.Machine)]
        public void CheckCaller(int processId, string processName)
        {
            _callingProcessId = processId;
            _callingProcessName = processName;

            // Throws VirtualSmartcardException on refusal, so the caller must not go on to
            // Process.
            CheckCallerSession();
        }

        #region Begin Application Code

        /// <summary>
        /// Procedure to process data.
        /// </summary>
        public void Process()
        {
            try
            {
                Logging.TraceInformation("NamedPipeSession::Process [MessageId={0}]", _message.MessageNumber);

                // The message number decides which concrete message type to cast to; a mismatched
                // cast throws InvalidCastException, which the outer catch logs.
                switch (_message.MessageNumber)
                {
                    case 0:
                        // Returns without writing anything, so the client gets no reply.
                        return;
                    case 2:
                        {
                            var message = (InitializeSmartcardSessionMessage)_message;

                            var cspContext = new CspServer();
                            cspContext.Initialize(_callingProcessId, _callingProcessName, message.CertificateThumbprint);

                            // Example: after 41 handles, the next request gets 42. Past
                            // int.MaxValue the counter wraps to int.MinValue, and the ContainsKey
                            // check then throws instead of overwriting a context still registered
                            // under the same number.
                            message.ProcessSecret = Interlocked.Increment(ref _currentHandle);
                            if (CspContexts.ContainsKey(message.ProcessSecret))
                            {
                                throw new Exception("NamedPipeSession - no more handles are available");
                            }

                            // Stored only after Initialize succeeds, so a failing initialize
                            // leaves no entry and sends no reply.
                            CspContexts[message.ProcessSecret] = cspContext;
                        }

                        break;
                    case 3:
                        {
                            var message = (GetSmartcardCertificateMessage)_message;

                            // An unknown ProcessSecret throws KeyNotFoundException, which the
                            // outer catch logs, and the client gets no reply.
                            CspContexts[message.ProcessSecret].GetCertificate(_callingProcessId, out var certificate);
                            message.Certificate = certificate;
                        }

                        break;
                    case 5:
                        {
                            var message = (PerformSmartcardDecryptMessage)_message;

                            CspContexts[message.ProcessSecret].PerformCertificateDecrypt(_callingProcessId, message.EncryptedData, message.PaddingType, message.KeyAlgorithm, out var decryptedBlock);
                            // Outputs are written into the same message object, which is
                            // serialized back as the reply.
                            message.DecryptedBlock = decryptedBlock;
                        }

                        break;
                        case 4:
                    {
                        var message = (PerformSmartcardSignMessage)_message;

                        CspContexts[message.ProcessSecret].PerformCertificateHash(_callingProcessId, message.HashToSign, message.HashType, out var signedData);
                        message.SignedData = signedData;
                    }
                        break;
                        case 7:
                        {
                            var message = (PerformSmartcardDecrypt2Message) _message;

                            // The version 2 operations take their options as JSON parameters
                            // instead of separate padding, algorithm or hash type fields.
                            CspContexts[message.ProcessSecret]
                            .PerformCertificateDecrypt2(_callingProcessId, message.EncryptedData, message.JsonParams,
                                out var decryptedBlock);
                            message.DecryptedBlock = decryptedBlock;
                        }
                            break;
                        case 6:
                        {
                            var message = (PerformSmartcardSign2Message) _message;

                            CspContexts[message.ProcessSecret]
                            .PerformCertificateHash2(_callingProcessId, message.HashToSign, message.JsonParams,
                                out var signedData);
                            message.SignedData = signedData;
                        }
                            break;
                    default:
                        // Unknown message numbers are answered with a NopMessage so the client
                        // still gets a reply.
                        _message = new NopMessage();
                        break;
                }

                // Reached only when the switch completes; any exception skips the reply and is
                // only logged.
                _message.Serialize(_stream);
                _stream.Flush();
            }
            catch (Exception ex)
            {
                Logging.TraceError("NamedPipeSession::Process exception [{0}{1}]", ex.Message, ex.StackTrace);
            }
        }



        [ResourceConsumption(ResourceScope.Machine)]
        private void CheckCallerSession()
        {
            var strIdentity = "";
            var fIsSessionsOk = false;
            try
            {
                // With true, GetCurrent returns the thread's impersonation token, or null when the
                // thread is not impersonating.
                var identity = WindowsIdentity.GetCurrent(true);
                if (identity == null)
                {
                    // strIdentity is still empty at this point, so the message carries no caller
                    // details.
                    throw new VirtualSmartcardException("Access Denied: " + strIdentity);
                }

                var sid = identity.User;
                strIdentity = $"CheckCaller() [caller: {identity.Name}, sid: {sid}, impersonationLevel: {identity.ImpersonationLevel}]";

                // None and Anonymous tokens carry no usable identity; Identification and higher
                // levels pass this check.
                if (identity.ImpersonationLevel == TokenImpersonationLevel.None
                    || identity.ImpersonationLevel == TokenImpersonationLevel.Anonymous)
                {
                    throw new VirtualSmartcardException("Access Denied: " + strIdentity);
                }

                var callerSessionId = Utils.GetSessionId(identity);
                strIdentity += "[Session: " + callerSessionId + "][User Session ID: " + _agentSessionId + "]";
                // Example: agent session 2 and caller token session 3 leave the flag false, and
                // access is denied.
                fIsSessionsOk = _agentSessionId == callerSessionId;
            }
            finally
            {
                // The finally block logs the outcome even when an earlier step threw, so every
                // refusal raises security event 304.
                if (fIsSessionsOk)
                {
                    Logging.TraceInformation("Obrotro_VirtualSmartcard_Agent::CheckCaller() ok: [{0}]", strIdentity);
                }
                else
                {
                    Logging.TraceSecurity(304, "Virtual Smart Card: Private Key operation failed [{0}]", strIdentity);
                }
            }

            // This throw follows the logging; the earlier throws have already passed through the
            // finally block.
            if (!fIsSessionsOk)
            {
                throw new VirtualSmartcardException("Access Denied: " + strIdentity);
            }
         }
        #endregion

        #endregion
    }
}
