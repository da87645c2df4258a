using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Obrotro.Authentication.UserCredentialServices;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Xunit;

namespace Obrotro.Authentication.VirtualSmartcard.Agent.Tests
{
    /// <summary>
    /// Messages through NamedPipeSession.Process as CspPipeService hands them over. The caller check
    /// needs Windows, so the caller is process 0 with no name.
    /// </summary>
    public class NamedPipeSessionTests : StandInTest
    {
        private const int CalgSha256 = 0x800c;

        private static readonly byte[] Hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("to be signed"));

        public NamedPipeSessionTests(StandInFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public void InitializeGivesAHandleForACertificateInTheStoreOnly()
        {
            Assert.NotEqual(0, OpenSession());
            Assert.Null(Send(new InitializeSmartcardSessionMessage { CertificateThumbprint = "00" + Fixture.Thumbprint.Substring(2) }));
        }

        [Fact]
        public void GetCertificateReturnsTheCertificate()
        {
            var reply = (GetSmartcardCertificateMessage)Send(new GetSmartcardCertificateMessage { ProcessSecret = OpenSession() });

            Assert.Equal(Fixture.Server.Certificate.RawData, reply.Certificate);
        }

        [Fact]
        public void SignReturnsAPkcs1SignatureOfTheUsersKey()
        {
            var reply = (PerformSmartcardSignMessage)Send(new PerformSmartcardSignMessage { ProcessSecret = OpenSession(), HashToSign = Hash, HashType = CalgSha256 });

            Assert.True(Fixture.PublicCertificate.GetRSAPublicKey().VerifyHash(Hash, reply.SignedData, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        [Fact]
        public void DecryptReturnsWhatWasEncryptedToTheUsersKey()
        {
            var secret = Encoding.UTF8.GetBytes("session key");
            var encrypted = Fixture.PublicCertificate.GetRSAPublicKey().Encrypt(secret, RSAEncryptionPadding.Pkcs1);

            var reply = (PerformSmartcardDecryptMessage)Send(new PerformSmartcardDecryptMessage { ProcessSecret = OpenSession(), EncryptedData = encrypted });

            Assert.Equal(secret, reply.DecryptedBlock);
        }

        [Fact]
        public void PssSignAndOaepDecryptNeedTheRemoteKspPolicy()
        {
            var publicKey = DotNetUtilities.GetRsaPublicKey(Fixture.PublicCertificate.GetRSAPublicKey());
            var secret = Encoding.UTF8.GetBytes("session key");
            var oaep = new OaepEncoding(new RsaEngine(), new Sha256Digest());
            oaep.Init(true, publicKey);
            var sign = new PerformSmartcardSign2Message { ProcessSecret = OpenSession(), HashToSign = Hash, JsonParams = "{\"Padding\":\"PSS\",\"Hash\":\"SHA256\"}" };
            var decrypt = new PerformSmartcardDecrypt2Message { ProcessSecret = sign.ProcessSecret, EncryptedData = oaep.ProcessBlock(secret, 0, secret.Length), JsonParams = "{\"Padding\":\"OAEP\",\"Hash\":\"SHA256\"}" };

            Assert.Null(Send(sign));
            Assert.Null(Send(decrypt));

            SetPolicy(Configuration.VirtualSmartcardRemoteKsp, 1);
            var signature = ((PerformSmartcardSign2Message)Send(sign)).SignedData;
            var verifier = PssSigner.CreateRawSigner(new RsaEngine(), new Sha256Digest(), new Sha256Digest(), 32, PssSigner.TrailerImplicit);
            verifier.Init(false, publicKey);
            verifier.BlockUpdate(Hash, 0, Hash.Length);

            Assert.True(verifier.VerifySignature(signature));
            Assert.Equal(secret, ((PerformSmartcardDecrypt2Message)Send(decrypt)).DecryptedBlock);
        }

        [Fact]
        public void NopGetsNoReplyAndAnUnknownNumberANopReply()
        {
            Assert.Null(Send(new NopMessage()));
            Assert.IsType<NopMessage>(Send(new NamedPipeMessage(42)));
        }

        private int OpenSession()
        {
            return ((InitializeSmartcardSessionMessage)Send(new InitializeSmartcardSessionMessage { CertificateThumbprint = Fixture.Thumbprint })).ProcessSecret;
        }

        /// <summary>
        /// Sends the message through the wire format and gives the reply, or null for none.
        /// </summary>
        private static NamedPipeMessage Send(NamedPipeMessage request)
        {
            var wire = new MemoryStream();
            request.Serialize(wire);
            wire.Position = 0;
            var replies = new MemoryStream();

            new NamedPipeSession(replies, NamedPipeMessage.Deserialize(wire), 0).Process();

            replies.Position = 0;
            return replies.Length == 0 ? null : NamedPipeMessage.Deserialize(replies);
        }
    }
}
