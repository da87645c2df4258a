using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Obrotro.Authentication.VirtualSmartcard.Agent.Tests
{
    public class ManagedCertificatesTests : PolicyTest
    {
        private readonly X509Certificate2 _user = new X509Certificate2(TestFile("user.pfx"), string.Empty);
        private readonly X509Certificate2 _second = new X509Certificate2(TestFile("second.cer"));

        public ManagedCertificatesTests()
        {
            SetPolicy(Configuration.VirtualSmartcardRemoteKsp, 0);
        }

        [Fact]
        public void FindCertificateIgnoresCase()
        {
            InstallWithoutKey(_second);

            using (var found = ManagedCertificates.FindCertificate(_second.Thumbprint.ToLowerInvariant()))
            {
                Assert.Equal(_second.Thumbprint, found.Thumbprint);
            }

            ManagedCertificates.DeleteCertificate(_second.Thumbprint);
        }

        [Fact]
        public void DeleteCertificateRemovesOneAndDeleteCertificatesTheRest()
        {
            InstallWithoutKey(_user);
            InstallWithoutKey(_second);

            ManagedCertificates.DeleteCertificate(_user.Thumbprint);

            Assert.Null(ManagedCertificates.FindCertificate(_user.Thumbprint));
            Assert.Equal(new[] { _second.Thumbprint }, ManagedCertificates.List());

            ManagedCertificates.DeleteCertificates();

            Assert.Null(ManagedCertificates.FindCertificate(_second.Thumbprint));
            Assert.Empty(ManagedCertificates.List());
        }

        [Fact]
        public void ShutDownRemovesACertificateWhoseKeyBindingFailed()
        {
            // Here the Obrotro CSP is absent, so the binding fails after the thumbprint is recorded.
            Assert.ThrowsAny<CryptographicException>(() => ManagedCertificates.InstallCertificate(_user));
            Assert.Contains(_user.Thumbprint, ManagedCertificates.List());

            try
            {
                ManagedCertificates.ShutDown();

                Assert.Null(ManagedCertificates.FindCertificate(_user.Thumbprint));
                Assert.Empty(ManagedCertificates.List());
            }
            finally
            {
                // ShutDown is final for the process; the tests after this one install again.
                typeof(ManagedCertificates).GetField("_shuttingDown", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            }
        }

        private static void InstallWithoutKey(X509Certificate2 certificate)
        {
            Assert.ThrowsAny<CryptographicException>(() => ManagedCertificates.InstallCertificate(certificate));
        }
    }
}
