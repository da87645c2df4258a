using System;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using System.Security.Cryptography.X509Certificates;
using Obrotro.Authentication.UserCredentialServices;
using Obrotro.Authentication.UserCredentialServices.Tracing;

namespace Obrotro.Authentication.VirtualSmartcard.Agent
{
    /// <summary>
    /// Respresents the authorization state of a certificate in the context of a single process
    /// </summary>
    public class CspServer
    {
        private string _thumbprint;
        private int _owningProcessId;
        private string _owningProcessName;

        /// <summary>
        /// Holds no thumbprint or process until Initialize succeeds.
        /// </summary>
        public CspServer()
        {
        }

        /// <summary>
        /// Configures instance for a certificate being used by a process.
        /// </summary>
        /// <param name="processId">Caller process id.</param>
        /// <param name="processName">Caller process name.</param>
        /// <param name="thumbprint">Certificate thumbprint.</param>
        public void Initialize(int processId, string processName, string thumbprint)
        {
            SecurityLoggingBase<CdfModule>.TraceInformation("CspServer::Initialize [Thumbprint: {0}][ProcessId: {1}][ProcessName: {2}]", thumbprint, processId, processName);

            // Verify certificate exists.
            using (var cert = ManagedCertificates.FindCertificate(thumbprint))
            {
                if (cert == null)
                {
                    SecurityLoggingBase<CdfModule>.TraceInformation("CspServer::Initialize Could not find certificate [Thumbprint: {0}]", thumbprint);
                    throw new VirtualSmartcardException(VirtualSmartcardException.ErrorCodes.AccessDenied, "CspServer::Initialize Could not find certificate [Thumbprint: {0}]", thumbprint);
                }
            }

            _thumbprint = thumbprint;
            _owningProcessId = processId;
            _owningProcessName = processName;
        }

        /// <summary>
        /// Returns the certificate for the certificate thumbprint given by CspServer::Initialize.
        /// </summary>
        /// <param name="callingProcessId">Process id of caller.</param>
        /// <param name="certificateBytes">Out: raw certificate.</param>
        public void GetCertificate(int callingProcessId, out byte[] certificateBytes)
        {
            TraceProcessInfo();

            // Returning the public certificate only checks the process. It never prompts for
            // consent.
            if (_owningProcessId != callingProcessId)
            {
                // Do not recurse the prompting workflow because pipe process calling us is not the process pid we prompted with.
                SecurityLoggingBase<CdfModule>.TraceInformation("CspServer::GetCertificate Incorrect ProcessId [CallingProcessId: {0}][OwningProcessId: {1}]", callingProcessId, _owningProcessId);
                throw new VirtualSmartcardException(VirtualSmartcardException.ErrorCodes.AccessDenied, "CspServer::GetCertificate Incorrect CallingProcessId");
            }

            using (var cert = ManagedCertificates.FindCertificate(_thumbprint))
            {
                if (cert == null)
                {
                    SecurityLoggingBase<CdfModule>.TraceInformation("CspServer::GetCertificate unknown certificate [Thumbprint: {0}]", _thumbprint);
                    throw new VirtualSmartcardException(VirtualSmartcardException.ErrorCodes.AccessDenied, "CspServer::GetCertificate unknown certificate [Thumbprint: {0}]", _thumbprint);
                }

                certificateBytes = cert.RawData;
            }
        }

        /// <summary>
        /// Signs the hash.
        /// </summary>
        /// <param name="callingProcessId">Process id of caller.</param>
        /// <param name="hash">Hash to sign.</param>
        /// <param name="hashAlgorithm">Hash algorithm.</param>
        /// <param name="signatureOut">Out: raw signature.</param>
        public void PerformCertificateHash(int callingProcessId, byte[] hash, int hashAlgorithm, out byte[] signatureOut)
        {
            TraceProcessInfo();

            // Authorization, including any prompt, happens before a channel is opened, so a
            // declined request never contacts the server.
            var auth = CheckAuthorization(callingProcessId, "PerformCertificateHash");

            const IVirtualSmartcardPaddingType paddingType = IVirtualSmartcardPaddingType.Default;

            try
            {
                var factory = auth.UserCredentialService.GetVirtualSmartcard();

                try
                {
                    IVirtualSmartcard service = factory.CreateChannel();

                    using (new OperationContextScope((IContextChannel)service))
                    {
                        // The version claim is made inside the same operation scope as the crypto
                        // call.
                        service.GetVirtualSmartcardVersionNumber(1);

                        signatureOut = service.VirtualSmartcardSignHash(auth.InSessionFasHandle, _thumbprint, (int)paddingType, hashAlgorithm, hash);
                    }
                }
                finally
                {
                    // The factory is closed on every path. Close errors are only logged, so the
                    // original exception still reaches the caller.
                    CloseChannelFactory(factory);
                }
            }
            catch (Exception e)
            {
                LogVscCryptoFailed(e, "SignHash");

                throw;
            }
        }

        /// <summary>
        /// Signs the hash with an unsupported signing schemes, e.g. RSASSA-PSS.
        ///
        /// The new added algorithm information is contained in a JSON object.
        /// </summary>
        /// <param name="callingProcessId">Process id of caller.</param>
        /// <param name="hash">Hash to sign.</param>
        /// <param name="jsonParams">Parameters contained in a JSON string.</param>
        /// <param name="signatureOut">Out: raw signature.</param>
        public void PerformCertificateHash2(int callingProcessId, byte[] hash, string jsonParams, out byte[] signatureOut)
        {
            // The remote KSP check runs before any trace or prompt, so the JSON-based operations
            // are rejected early when it fails.
            Obrotro.Authentication.UserCredentialServices.Configuration.CheckIfRemoteKspIsEnabled();

            TraceProcessInfo();

            var auth = CheckAuthorization(callingProcessId, "PerformCertificateHash2");

            try
            {
                var factory = auth.UserCredentialService.GetVirtualSmartcard<IVirtualSmartcard2>();

                try
                {
                    var service = factory.CreateChannel();

                    using (new OperationContextScope((IContextChannel)service))
                    {
                        // Claim the API version number that VSC agent wants to communicate with VSC provider.
                        service.GetVirtualSmartcardVersionNumber(1);

                        signatureOut = service.VirtualSmartcardSignHash2(auth.InSessionFasHandle, _thumbprint, jsonParams, hash);
                    }
                }
                finally
                {
                    CloseChannelFactory(factory);
                }
            }
            catch (Exception e)
            {
                LogVscCryptoFailed(e, "SignHash2");

                throw;
            }
        }

        /// <summary>
        /// Decrypts the data.
        /// </summary>
        /// <param name="callingProcessId">Process id of caller.</param>
        /// <param name="encryptedData">Encrypted data to decrypt.</param>
        /// <param name="paddingType">Padding type.</param>
        /// <param name="keyAlgorithm">Key algorithm.</param>
        /// <param name="decryptedDataOut">Out: decrypted raw data.</param>
        public void PerformCertificateDecrypt(int callingProcessId, byte[] encryptedData, int paddingType, int keyAlgorithm, out byte[] decryptedDataOut)
        {
            TraceProcessInfo();

            var auth = CheckAuthorization(callingProcessId, "PerformCertificateDecrypt");

            try
            {
                var factory = auth.UserCredentialService.GetVirtualSmartcard();

                try
                {
                    IVirtualSmartcard service = factory.CreateChannel();

                    using (new OperationContextScope((IContextChannel)service))
                    {
                        service.GetVirtualSmartcardVersionNumber(1);

                        decryptedDataOut = service.VirtualSmartcardDecryptData(auth.InSessionFasHandle, _thumbprint, (int)PkcsCicCredentialProvider.PinType.UserPin, 0, paddingType, encryptedData);
                    }
                }
                finally
                {
                    CloseChannelFactory(factory);
                }
            }
            catch (Exception e)
            {
                LogVscCryptoFailed(e, "Decrypt");

                throw;
            }
        }

        /// <summary>
        /// Decrypts the data with unspported feaures, e.g. RSAES-OAEP.
        ///
        /// The new added parameters are contained in a JSON string.
        /// </summary>
        /// <param name="callingProcessId">Process id of caller.</param>
        /// <param name="encryptedData">Encrypted data to decrypt.</param>
        /// <param name="jsonParams">Parameters contained in a JSON string.</param>
        /// <param name="decryptedDataOut">Out: decrypted raw data.</param>
        public void PerformCertificateDecrypt2(int callingProcessId, byte[] encryptedData, string jsonParams, out byte[] decryptedDataOut)
        {
            Obrotro.Authentication.UserCredentialServices.Configuration.CheckIfRemoteKspIsEnabled();

            TraceProcessInfo();

            var auth = CheckAuthorization(callingProcessId, "PerformCertificateDecrypt2");

            try
            {
                var factory = auth.UserCredentialService.GetVirtualSmartcard<IVirtualSmartcard2>();

                try
                {
                    var service = factory.CreateChannel();

                    using (new OperationContextScope((IContextChannel)service))
                    {
                        // Claim the API version number that VSC agent wants to communicate with VSC provider.
                        service.GetVirtualSmartcardVersionNumber(1);

                        decryptedDataOut = service.VirtualSmartcardDecryptData2(auth.InSessionFasHandle, _thumbprint, jsonParams, encryptedData);
                    }
                }
                finally
                {
                    CloseChannelFactory(factory);
                }
            }
            catch (Exception e)
            {
                LogVscCryptoFailed(e, "Decrypt2");

                throw;
            }
        }

        /// <summary>
        /// Throws AccessDenied for a different process or declined consent. It never returns null.
        /// </summary>
        private CertificateAuthorization CheckAuthorization(int callingProcessId, string operation)
        {
            if (_owningProcessId != callingProcessId)
            {
                // Do not recurse the prompting workflow because pipe process calling us is not the process pid we prompted with.
                SecurityLoggingBase<CdfModule>.TraceInformation("CspServer::{0} Incorrect ProcessId [CallingProcessId: {1}][OwningProcessId: {2}]", operation, callingProcessId, _owningProcessId);
                throw new VirtualSmartcardException(VirtualSmartcardException.ErrorCodes.AccessDenied, "CspServer::" + operation + " Incorrect CallingProcessId");
            }

            // Prompt the user for access to the certificate for the owning process
            var auth = CertificateAuthorization.PromptForAuthorization(_thumbprint, _owningProcessId, _owningProcessName);

            if (auth == null)
            {
                SecurityLoggingBase<CdfModule>.TraceInformation("CspServer::" + operation + " Access Denied");
                throw new VirtualSmartcardException(VirtualSmartcardException.ErrorCodes.AccessDenied, "CspServer::" + operation + " Access Denied");
            }

            return auth;
        }

        private void CloseChannelFactory(ChannelFactory channelFactory)
        {
            try
            {
                channelFactory.Close();
            }
            catch (Exception e)
            {
                SecurityLoggingBase<CdfModule>.TraceError("Factory.Close() failed [Error: {0}{1}]", e.Message, e.StackTrace);
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling method's name for the trace.
        /// </summary>
        private void TraceProcessInfo([CallerMemberName] string callerName = "unknown")
        {
            SecurityLoggingBase<CdfModule>.TraceInformation("CspServer::{0} [Thumbprint: {1}][Owning ProcessId: {2}][Owning ProcessName: {3}]", callerName, _thumbprint, _owningProcessId, _owningProcessName);
        }

        private void LogVscCryptoFailed(Exception e, string operation)
        {
            SecurityLoggingBase<CdfModule>.TraceSecurity(TracingEvent.VirtualSmartcardCryptoOperationFailed, "Virtual Smart Card: Private Key operation {0} failed  [Exception: {1}{2}]", operation, e.Message, e.StackTrace);
        }
    }
}
