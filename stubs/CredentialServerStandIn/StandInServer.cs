// Stand-in for the two servers the agent talks to, which can't be had: the local credential
// service (a named pipe that gives out in-session handles and the user's in-session certificate)
// and the federated authentication server (WCF, signing and decrypting with the user's key). The
// user's certificate and key are user.pfx beside the program.
namespace Obrotro.Authentication.CredentialServerStandIn
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.ServiceModel;
    using System.Text;

    using Obrotro.Authentication.UserCredentialServices;
    using Obrotro.Authentication.UserCredentialServices.Pipes;

    using Org.BouncyCastle.Crypto;
    using Org.BouncyCastle.Crypto.Encodings;
    using Org.BouncyCastle.Crypto.Engines;
    using Org.BouncyCastle.Crypto.Signers;
    using Org.BouncyCastle.Security;

    /// <summary>
    /// Both servers for one user certificate, the federated authentication server listening at
    /// net.tcp://address/VirtualSmartcard.
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        /// <summary>
        /// The agent's VirtualSmartcardAgent.CredentialServicePipeName.
        /// </summary>
        public const string CredentialServicePipeName = "Obrotro_UserCredentialService";

        private readonly CredentialService _credentialService;
        private readonly ServiceHost _host;

        public StandInServer(string address, string pfxPath)
        {
            Certificate = new X509Certificate2(pfxPath, string.Empty, X509KeyStorageFlags.Exportable);
            var handles = new ConcurrentDictionary<string, string>();
            _credentialService = new CredentialService(address, Certificate, handles);

            // Both contracts share one endpoint, the address that the library's channel factories reach.
            var endpoint = new Uri("net.tcp://" + address + "/VirtualSmartcard");
            var binding = new NetTcpBinding(SecurityMode.None);
            _host = new ServiceHost(new VirtualSmartcardService(Certificate, handles));
            _host.AddServiceEndpoint(typeof(IVirtualSmartcard), binding, endpoint);
            _host.AddServiceEndpoint(typeof(IVirtualSmartcard2), binding, endpoint);
        }

        public X509Certificate2 Certificate { get; private set; }

        /// <summary>
        /// Starts both servers, at the address given as the first argument (localhost:9400 when
        /// none is given), and runs until Enter is pressed.
        /// </summary>
        public static void Main(string[] args)
        {
            var address = args.Length > 0 ? args[0] : "localhost:9400";
            using (var server = new StandInServer(address, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "user.pfx")))
            {
                server.Start();
                Console.WriteLine("Credential service on pipe {0}, federated authentication server at net.tcp://{1}/VirtualSmartcard for {2} [{3}]. Press Enter to stop.", CredentialServicePipeName, address, server.Certificate.Subject, server.Certificate.Thumbprint);
                Console.ReadLine();
            }
        }

        public void Start()
        {
            _host.Open();
            _credentialService.Start();
        }

        public void Dispose()
        {
            _credentialService.Stop();
            _host.Close();
        }

        /// <summary>
        /// The local credential service: a new handle to the user's certificate for each request.
        /// </summary>
        private sealed class CredentialService : NamedPipeService
        {
            private readonly string _address;
            private readonly X509Certificate2 _certificate;
            private readonly ConcurrentDictionary<string, string> _handles;

            public CredentialService(string address, X509Certificate2 certificate, ConcurrentDictionary<string, string> handles) : base("UCS", CredentialServicePipeName, 1)
            {
                _address = address;
                _certificate = certificate;
                _handles = handles;
            }

            protected override IPipeInstance CreatePipeInstance()
            {
                return new NativeNamedPipeServerStream(CredentialServicePipeName, 10, null);
            }

            protected override void HandleMessage(IPipeInstance pipeInstance)
            {
                var stream = (Stream)pipeInstance;
                var message = NamedPipeMessage.Deserialize(stream);

                if (message is RequestSmartcardHandleMessage request)
                {
                    if (_certificate.Thumbprint.Equals(request.CertificateThumbprint, StringComparison.OrdinalIgnoreCase))
                    {
                        request.Handle = Guid.NewGuid().ToString();
                        request.ServerAddress = _address;
                        _handles[request.Handle] = _certificate.Thumbprint;
                    }
                    else
                    {
                        request.Error = RequestSmartcardHandleMessage.ErrorCode.UserNotLoggedIn;
                    }
                }
                else if (message is RequestInSessionCertificatesMessage certificates)
                {
                    certificates.Certificates.Add(_certificate.RawData);
                }
                else
                {
                    return;
                }

                message.Serialize(stream);
                stream.Flush();
            }

            protected override void SendNoOp(Stream stream)
            {
                new NopMessage().Serialize(stream);
            }
        }

        /// <summary>
        /// The scheme that the JSON parameters of the version 2 calls name.
        /// </summary>
        [DataContract]
        private sealed class SchemeParameters
        {
            /// <summary>
            /// PKCS1, PSS (sign) or OAEP (decrypt).
            /// </summary>
            [DataMember]
            public string Padding { get; set; }

            /// <summary>
            /// SHA1, SHA256, SHA384 or SHA512: the signed hash's, or OAEP's.
            /// </summary>
            [DataMember]
            public string Hash { get; set; }
        }

        /// <summary>
        /// The federated authentication server's virtual smart card: private-key operations for the
        /// handles that the credential service gave out. Mono's RSA does PKCS#1; PSS and OAEP go
        /// to BouncyCastle.
        /// </summary>
        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
        private sealed class VirtualSmartcardService : IVirtualSmartcard, IVirtualSmartcard2
        {
            private const int ServerVersion = 2;

            /// <summary>
            /// CryptoAPI ALG_IDs of the hashes that can be signed.
            /// </summary>
            private static readonly Dictionary<int, string> HashAlgorithms = new Dictionary<int, string>
            {
                { 0x8004, "SHA1" },
                { 0x800c, "SHA256" },
                { 0x800d, "SHA384" },
                { 0x800e, "SHA512" },
            };

            private readonly RSA _key;
            private readonly AsymmetricKeyParameter _bouncyCastleKey;
            private readonly ConcurrentDictionary<string, string> _handles;

            public VirtualSmartcardService(X509Certificate2 certificate, ConcurrentDictionary<string, string> handles)
            {
                _key = certificate.GetRSAPrivateKey();
                _bouncyCastleKey = DotNetUtilities.GetRsaKeyPair(_key).Private;
                _handles = handles;
            }

            public int GetVirtualSmartcardVersionNumber(int clientVersion)
            {
                return Math.Min(clientVersion, ServerVersion);
            }

            public byte[] VirtualSmartcardSignHash(string handle, string thumbprint, int paddingType, int hashAlgorithm, byte[] hash)
            {
                if (!HashAlgorithms.TryGetValue(hashAlgorithm, out var hashName))
                {
                    throw new FaultException("Unsupported hash algorithm " + hashAlgorithm);
                }

                return GetKey(handle, thumbprint).SignHash(hash, new HashAlgorithmName(hashName), RSASignaturePadding.Pkcs1);
            }

            public byte[] VirtualSmartcardDecryptData(string handle, string thumbprint, int pinType, int flags, int paddingType, byte[] data)
            {
                return GetKey(handle, thumbprint).Decrypt(data, RSAEncryptionPadding.Pkcs1);
            }

            public byte[] VirtualSmartcardSignHash2(string handle, string thumbprint, string jsonParams, byte[] hash)
            {
                var key = GetKey(handle, thumbprint);
                var scheme = ParseScheme(jsonParams);
                switch (scheme.Padding)
                {
                    case "PKCS1":
                        return key.SignHash(hash, new HashAlgorithmName(scheme.Hash), RSASignaturePadding.Pkcs1);
                    case "PSS":
                        var digest = DigestUtilities.GetDigest(scheme.Hash);
                        var signer = PssSigner.CreateRawSigner(new RsaBlindedEngine(), digest, digest, digest.GetDigestSize(), PssSigner.TrailerImplicit);
                        signer.Init(true, _bouncyCastleKey);
                        signer.BlockUpdate(hash, 0, hash.Length);
                        return signer.GenerateSignature();
                    default:
                        throw new FaultException("Unsupported signature padding " + scheme.Padding);
                }
            }

            public byte[] VirtualSmartcardDecryptData2(string handle, string thumbprint, string jsonParams, byte[] data)
            {
                var key = GetKey(handle, thumbprint);
                var scheme = ParseScheme(jsonParams);
                switch (scheme.Padding)
                {
                    case "PKCS1":
                        return key.Decrypt(data, RSAEncryptionPadding.Pkcs1);
                    case "OAEP":
                        var decryptor = new OaepEncoding(new RsaBlindedEngine(), DigestUtilities.GetDigest(scheme.Hash));
                        decryptor.Init(false, _bouncyCastleKey);
                        return decryptor.ProcessBlock(data, 0, data.Length);
                    default:
                        throw new FaultException("Unsupported decryption padding " + scheme.Padding);
                }
            }

            private static SchemeParameters ParseScheme(string jsonParams)
            {
                using (var json = new MemoryStream(Encoding.UTF8.GetBytes(jsonParams ?? string.Empty)))
                {
                    return (SchemeParameters)new DataContractJsonSerializer(typeof(SchemeParameters)).ReadObject(json);
                }
            }

            /// <summary>
            /// The user's key, for a handle that the credential service gave out for this
            /// thumbprint.
            /// </summary>
            private RSA GetKey(string handle, string thumbprint)
            {
                if (handle == null || !_handles.TryGetValue(handle, out var issuedFor) || !issuedFor.Equals(thumbprint, StringComparison.OrdinalIgnoreCase))
                {
                    throw new FaultException("Access denied: the handle was not issued for this certificate");
                }

                return _key;
            }
        }
    }
}
