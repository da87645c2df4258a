/*
 * Caches a user's consent to use a certificate, together with an in-session handle and the server
 * object it was obtained from, in a static concurrent map shared by the whole process.
 * PromptForAuthorization builds a key from the consent scope and asks CheckForAuthorization for an
 * entry whose consent has not expired. An entry younger than 30 minutes is returned as is.
 * Otherwise the user is prompted only when no valid consent exists, a fresh handle is requested,
 * and the new entry replaces the old one under the same key, keeping the old consent expiry on
 * refresh.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Obrotro.Authentication.UserCredentialServices;
using Obrotro.Authentication.UserCredentialServices.Tracing;

namespace Obrotro.Authentication.VirtualSmartcard.Agent
{
    public class CertificateAuthorization
    {
        /// <summary>
        /// Limits the age of a cached handle, measured from Creation and separate from the consent
        /// Expiry; an older entry with unexpired consent gets a new handle without another prompt.
        /// </summary>
        private static readonly TimeSpan MaxInSessionHandleLifetime = TimeSpan.FromMinutes(30);

        /// <summary>
        /// Keys are either the thumbprint alone or "thumbprint-processId"; the code here only adds
        /// or replaces entries, so expired ones stay until overwritten.
        /// </summary>
        private static readonly IDictionary<string, CertificateAuthorization> AuthorizationList = new ConcurrentDictionary<string, CertificateAuthorization>();

        public FederatedAuthenticationServer UserCredentialService { get; private set; }

        public string InSessionFasHandle { get; private set; }

        public DateTime Expiry { get; private set; }

        public DateTime Creation { get; private set; }

        public CertificateAuthorization()
        {
            int consentTimeout = Configuration.ReadConsentTimeoutSeconds();
            // A negative timeout means consent never expires; for example a timeout of 300 gives
            // an expiry five minutes after construction.
            Expiry = (consentTimeout >= 0) ? (DateTime.Now + TimeSpan.FromSeconds(consentTimeout)) : DateTime.MaxValue;            
            Creation = DateTime.Now;
        }


        /// <summary>
        /// Picks the message variant by whether the server address came back, since a failed
        /// request may leave it null.
        /// </summary>
        private static void LogInSessionHandleError(string ucsAddress, RequestSmartcardHandleMessage.ErrorCode errorCode)
        {
            if (ucsAddress == null)
            {
                SecurityLoggingBase<CdfModule>.TraceSecurity(TracingEvent.VirtualSmartcardRequestFailed, "Virtual Smart Card: Unable to grant in-session certificate access [error: {0}]", errorCode);
            }
            else
            {
                SecurityLoggingBase<CdfModule>.TraceSecurity(TracingEvent.VirtualSmartcardRequestFailed, "Virtual Smart Card: Unable to grant in-session certificate access for FAS server {0} [error: {1}]", ucsAddress, errorCode);
            }
        }

        /// <summary>
        /// Prompt user for authorization to access a certificate via VSC
        /// </summary>
        /// <param name="thumbprint">
        ///    The thumbprint of the certificate users wants to authorize.
        /// </param>
        /// <param name="processName">
        ///    Name of the certificate holder process.
        /// </param>
        /// <returns>
        ///    Certificate authorization object or null if user consent is required, but declined.
        /// </returns>
        public static CertificateAuthorization PromptForAuthorization(string thumbprint, int processId, string processName)
        {
            var consentScope = Configuration.ReadConsentScope();

            var key = thumbprint;

            // Under PerSession all processes share one key; otherwise, for example, thumbprint T
            // and process 4321 give "T-4321", so each process needs its own consent.
            if (consentScope != Configuration.ConsentScope.PerSession)
            {
                key += "-" + processId;
            }

            var authorization = CheckForAuthorization(key);

            if (authorization != null)
            {
                // When the handle is too old, execution falls through with authorization still
                // set, which skips the prompt below and only refreshes the handle.
                if (DateTime.Now - authorization.Creation < MaxInSessionHandleLifetime)
                {
                    return authorization;
                }
            }

            if (authorization == null)
            {
                // With NoConsentRequired no dialog is shown, but the grant is still logged.
                if (consentScope != Configuration.ConsentScope.NoConsentRequired)
                {
                    SecurityLoggingBase<CdfModule>.TraceInformation("CertificateAuthorization::PromptForAuthorization() Requesting Authorization for '{0}'", key);

                    using (var securityForm = new SecurityPrompt(processName, thumbprint))
                    {
                        securityForm.ShowDialog();

                        if (!securityForm.IsClickOk)
                        {
                            SecurityLoggingBase<CdfModule>.TraceSecurity(TracingEvent.VirtualSmartcardConsentDenied, "Virtual Smart Card: The user denied access to '{0}'.", key);
                            return null;
                        }
                    }
                }
                SecurityLoggingBase<CdfModule>.TraceSecurity(TracingEvent.VirtualSmartcardConsentGranted, "Virtual Smart Card: The user permitted access to {0}.", key);
            }

            string ucsAddress;
            string handle;

            var result = VirtualSmartcardAgent.RequestInSessionCertificateHandle(thumbprint, processId, processName, out ucsAddress, out handle);

            if (result != RequestSmartcardHandleMessage.ErrorCode.None)
            {
                LogInSessionHandleError(ucsAddress, result);

                return null;
            }
            else
            {
                // A null result here is reported as UserNotLoggedIn even though the handle request
                // itself succeeded.
                var fas = FederatedAuthenticationServer.Get(ucsAddress);

                if (fas == null)
                {
                    result = RequestSmartcardHandleMessage.ErrorCode.UserNotLoggedIn;

                    LogInSessionHandleError(ucsAddress, result);

                    return null;
                }

                // The object initializer runs the constructor first, so Expiry is read from
                // configuration and Creation is reset to now before the lines below.
                var auth = new CertificateAuthorization
                           {
                               UserCredentialService = fas,
                               InSessionFasHandle = handle
                           };

                if (authorization != null)
                {
                    // Carries the original consent expiry forward so that refreshing a handle does
                    // not extend the consent period.
                    auth.Expiry = authorization.Expiry;

                    SecurityLoggingBase<CdfModule>.TraceInformation("CertificateAuthorization::PromptForAuthorization() Updating in-session handle of Authorization for '{0}'", key);
                }
                else
                {
                    SecurityLoggingBase<CdfModule>.TraceInformation("CertificateAuthorization::PromptForAuthorization() Adding Authorization for '{0}'", key);
                }


                AuthorizationList[key] = auth;

                return auth;
            }
        }

        private static CertificateAuthorization CheckForAuthorization(string key)
        {
            CertificateAuthorization authorization;

            if (AuthorizationList.TryGetValue(key, out authorization))
            {
                // Only a time strictly after Expiry rejects the entry; an entry with Expiry of
                // DateTime.MaxValue is never rejected.
                if (DateTime.Now.CompareTo(authorization.Expiry) > 0)
                {
                    SecurityLoggingBase<CdfModule>.TraceInformation("CertificateAuthorization::PromptForAuthorization() Existing Authorization for '{0}' cannot be used [Expiry: {1}]", key, authorization.Expiry);

                    return null;
                }

                SecurityLoggingBase<CdfModule>.TraceInformation("CertificateAuthorization::PromptForAuthorization() Found existing Authorization for '{0}'", key);

                return authorization;
            }

            return null;
        }
    }
}
