using Xunit;

namespace Obrotro.Authentication.VirtualSmartcard.Agent.Tests
{
    public class VirtualSmartcardAgentTests : StandInTest
    {
        public VirtualSmartcardAgentTests(StandInFixture fixture) : base(fixture)
        {
            // Undoes the store add made by the base constructor, so the sync starts with the
            // certificate absent.
            RemoveCertificateFromStore();
        }

        [Fact]
        public void SyncInstallsTheCredentialServicesCertificate()
        {
            // Here the key binding to the Obrotro CSP then fails; the certificate stays managed.
            VirtualSmartcardAgent.SyncCertificates();

            Assert.NotNull(ManagedCertificates.FindCertificate(Fixture.Thumbprint));
            Assert.Contains(Fixture.Thumbprint, ManagedCertificates.List());

            // Deleting it here keeps later tests from finding an already managed certificate.
            ManagedCertificates.DeleteCertificate(Fixture.Thumbprint);
        }
    }
}
