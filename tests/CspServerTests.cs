using System;
using System.Security.Cryptography;
using Obrotro.Authentication.UserCredentialServices;
using Xunit;

namespace Obrotro.Authentication.VirtualSmartcard.Agent.Tests
{
    /// <summary>
    /// Consent and the caller and server checks of CspServer, for a caller with a name.
    /// </summary>
    public class CspServerTests : StandInTest
    {
        private const string Application = @"C:\Tools\signer.exe";
        private const int CalgSha256 = 0x800c;

        private static readonly byte[] Hash = SHA256.Create().ComputeHash(new byte[] { 1, 2, 3 });

        public CspServerTests(StandInFixture fixture) : base(fixture)
        {
            SetPolicy(Configuration.VirtualSmartcardConsentScope, "PerProcess");
        }

        [Fact]
        public void PerProcessConsentPromptsOnceWhileCached()
        {
            var processId = NewProcessId();

            using (var clicker = new ConsentClicker("OK"))
            {
                Sign(processId);
                Sign(processId);

                Assert.Equal(1, clicker.Prompts);
            }
        }

        [Fact]
        public void CancelRefuses()
        {
            using (var clicker = new ConsentClicker("Cancel"))
            {
                AssertAccessDenied(() => Sign(NewProcessId()));
                Assert.Equal(1, clicker.Prompts);
            }
        }

        [Fact]
        public void PerSessionConsentServesAnotherProcess()
        {
            SetPolicy(Configuration.VirtualSmartcardConsentScope, "PerSession");

            using (var clicker = new ConsentClicker("OK"))
            {
                Sign(NewProcessId());
                Sign(NewProcessId());

                Assert.Equal(1, clicker.Prompts);
            }
        }

        [Fact]
        public void ZeroTimeoutPromptsAgain()
        {
            SetPolicy(Configuration.VirtualSmartcardConsentTimeout, "0");
            var processId = NewProcessId();

            using (var clicker = new ConsentClicker("OK"))
            {
                Sign(processId);
                Sign(processId);

                Assert.Equal(2, clicker.Prompts);
            }
        }

        [Fact]
        public void OnlyTheOwningProcessIsServed()
        {
            var server = new CspServer();
            server.Initialize(NewProcessId(), Application, Fixture.Thumbprint);

            using (var clicker = new ConsentClicker("OK"))
            {
                AssertAccessDenied(() => server.PerformCertificateHash(NewProcessId(), Hash, CalgSha256, out _));
                Assert.Equal(0, clicker.Prompts);
            }
        }

        [Fact]
        public void AServerThePolicyDoesNotListIsRefused()
        {
            SetPolicy(Configuration.VirtualSmartcardConsentScope, "NoConsentRequired");
            SetPolicy(FederatedAuthenticationServer.Addresses, new[] { "elsewhere:9400" }, FederatedAuthenticationServer.UserCredentialServiceHive);

            AssertAccessDenied(() => Sign(NewProcessId()));
        }

        private static void AssertAccessDenied(Action action)
        {
            Assert.Equal(VirtualSmartcardException.ErrorCodes.AccessDenied, Assert.Throws<VirtualSmartcardException>(action).ErrorCode);
        }

        /// <summary>
        /// Signs as the process does: a context for the certificate, then the hash.
        /// </summary>
        private void Sign(int processId)
        {
            var server = new CspServer();
            server.Initialize(processId, Application, Fixture.Thumbprint);
            Assert.NotEmpty(MonoImageLoad.Retry(() =>
            {
                server.PerformCertificateHash(processId, Hash, CalgSha256, out var signature);
                return signature;
            }));
        }
    }
}
