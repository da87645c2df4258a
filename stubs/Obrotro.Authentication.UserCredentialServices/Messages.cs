// Stand-in for the pipe messages of the maker's library Obrotro.Authentication.UserCredentialServices.
// Each message writes its number, the length of its fields and the fields; a reply is the request
// message with its reply fields set.
namespace Obrotro.Authentication.UserCredentialServices
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    /// <summary>
    /// A message on a named pipe. A number that no class here serves reads as a message with no
    /// fields.
    /// </summary>
    public class NamedPipeMessage
    {
        private static readonly Dictionary<int, Func<NamedPipeMessage>> MessageTypes = new Dictionary<int, Func<NamedPipeMessage>>
        {
            { 0, () => new NopMessage() },
            { 2, () => new InitializeSmartcardSessionMessage() },
            { 3, () => new GetSmartcardCertificateMessage() },
            { 4, () => new PerformSmartcardSignMessage() },
            { 5, () => new PerformSmartcardDecryptMessage() },
            { 6, () => new PerformSmartcardSign2Message() },
            { 7, () => new PerformSmartcardDecrypt2Message() },
            { 8, () => new RequestSmartcardHandleMessage() },
            { 9, () => new RequestInSessionCertificatesMessage() },
        };

        public NamedPipeMessage(int messageNumber)
        {
            MessageNumber = messageNumber;
        }

        public int MessageNumber { get; private set; }

        public void Serialize(Stream stream)
        {
            var fields = new MemoryStream();
            using (var writer = new BinaryWriter(fields))
            {
                WriteFields(writer);
            }

            var body = fields.ToArray();
            var header = new BinaryWriter(stream);
            header.Write(MessageNumber);
            header.Write(body.Length);
            header.Write(body);
            header.Flush();
        }

        public static NamedPipeMessage Deserialize(Stream stream)
        {
            var reader = new BinaryReader(stream);
            var messageNumber = reader.ReadInt32();
            var length = reader.ReadInt32();
            var body = reader.ReadBytes(length);
            if (body.Length != length)
            {
                throw new EndOfStreamException("NamedPipeMessage: the message ended early");
            }

            var message = MessageTypes.TryGetValue(messageNumber, out var create) ? create() : new NamedPipeMessage(messageNumber);
            using (var fields = new BinaryReader(new MemoryStream(body)))
            {
                message.ReadFields(fields);
            }

            return message;
        }

        protected virtual void WriteFields(BinaryWriter writer)
        {
        }

        protected virtual void ReadFields(BinaryReader reader)
        {
        }

        protected static void WriteBytes(BinaryWriter writer, byte[] value)
        {
            writer.Write(value == null ? -1 : value.Length);
            if (value != null)
            {
                writer.Write(value);
            }
        }

        protected static byte[] ReadBytes(BinaryReader reader)
        {
            var length = reader.ReadInt32();
            return length < 0 ? null : reader.ReadBytes(length);
        }

        protected static void WriteString(BinaryWriter writer, string value)
        {
            WriteBytes(writer, value == null ? null : Encoding.UTF8.GetBytes(value));
        }

        protected static string ReadString(BinaryReader reader)
        {
            var bytes = ReadBytes(reader);
            return bytes == null ? null : Encoding.UTF8.GetString(bytes);
        }
    }

    /// <summary>
    /// Message 0: does nothing, and is the reply to a message that is not served.
    /// </summary>
    public class NopMessage : NamedPipeMessage
    {
        public NopMessage() : base(0)
        {
        }
    }

    /// <summary>
    /// A message about a smart card session opened by message 2, named by its ProcessSecret.
    /// </summary>
    public abstract class SmartcardSessionMessage : NamedPipeMessage
    {
        protected SmartcardSessionMessage(int messageNumber) : base(messageNumber)
        {
        }

        public int ProcessSecret { get; set; }

        protected override void WriteFields(BinaryWriter writer)
        {
            writer.Write(ProcessSecret);
        }

        protected override void ReadFields(BinaryReader reader)
        {
            ProcessSecret = reader.ReadInt32();
        }
    }

    /// <summary>
    /// Message 2: opens a session for a certificate; the reply's ProcessSecret names it.
    /// </summary>
    public class InitializeSmartcardSessionMessage : SmartcardSessionMessage
    {
        public InitializeSmartcardSessionMessage() : base(2)
        {
        }

        public string CertificateThumbprint { get; set; }

        protected override void WriteFields(BinaryWriter writer)
        {
            base.WriteFields(writer);
            WriteString(writer, CertificateThumbprint);
        }

        protected override void ReadFields(BinaryReader reader)
        {
            base.ReadFields(reader);
            CertificateThumbprint = ReadString(reader);
        }
    }

    /// <summary>
    /// Message 3: the reply carries the session's certificate.
    /// </summary>
    public class GetSmartcardCertificateMessage : SmartcardSessionMessage
    {
        public GetSmartcardCertificateMessage() : base(3)
        {
        }

        public byte[] Certificate { get; set; }

        protected override void WriteFields(BinaryWriter writer)
        {
            base.WriteFields(writer);
            WriteBytes(writer, Certificate);
        }

        protected override void ReadFields(BinaryReader reader)
        {
            base.ReadFields(reader);
            Certificate = ReadBytes(reader);
        }
    }

    /// <summary>
    /// Message 4: signs a hash of the given hash algorithm (ALG_ID).
    /// </summary>
    public class PerformSmartcardSignMessage : SmartcardSessionMessage
    {
        public PerformSmartcardSignMessage() : base(4)
        {
        }

        public byte[] HashToSign { get; set; }

        public int HashType { get; set; }

        public byte[] SignedData { get; set; }

        protected override void WriteFields(BinaryWriter writer)
        {
            base.WriteFields(writer);
            WriteBytes(writer, HashToSign);
            writer.Write(HashType);
            WriteBytes(writer, SignedData);
        }

        protected override void ReadFields(BinaryReader reader)
        {
            base.ReadFields(reader);
            HashToSign = ReadBytes(reader);
            HashType = reader.ReadInt32();
            SignedData = ReadBytes(reader);
        }
    }

    /// <summary>
    /// Message 5: decrypts data encrypted to the certificate's key.
    /// </summary>
    public class PerformSmartcardDecryptMessage : SmartcardSessionMessage
    {
        public PerformSmartcardDecryptMessage() : base(5)
        {
        }

        public byte[] EncryptedData { get; set; }

        public int PaddingType { get; set; }

        public int KeyAlgorithm { get; set; }

        public byte[] DecryptedBlock { get; set; }

        protected override void WriteFields(BinaryWriter writer)
        {
            base.WriteFields(writer);
            WriteBytes(writer, EncryptedData);
            writer.Write(PaddingType);
            writer.Write(KeyAlgorithm);
            WriteBytes(writer, DecryptedBlock);
        }

        protected override void ReadFields(BinaryReader reader)
        {
            base.ReadFields(reader);
            EncryptedData = ReadBytes(reader);
            PaddingType = reader.ReadInt32();
            KeyAlgorithm = reader.ReadInt32();
            DecryptedBlock = ReadBytes(reader);
        }
    }

    /// <summary>
    /// Message 6: signs a hash with the scheme that the JSON parameters name.
    /// </summary>
    public class PerformSmartcardSign2Message : SmartcardSessionMessage
    {
        public PerformSmartcardSign2Message() : base(6)
        {
        }

        public byte[] HashToSign { get; set; }

        public string JsonParams { get; set; }

        public byte[] SignedData { get; set; }

        protected override void WriteFields(BinaryWriter writer)
        {
            base.WriteFields(writer);
            WriteBytes(writer, HashToSign);
            WriteString(writer, JsonParams);
            WriteBytes(writer, SignedData);
        }

        protected override void ReadFields(BinaryReader reader)
        {
            base.ReadFields(reader);
            HashToSign = ReadBytes(reader);
            JsonParams = ReadString(reader);
            SignedData = ReadBytes(reader);
        }
    }

    /// <summary>
    /// Message 7: decrypts with the padding that the JSON parameters name.
    /// </summary>
    public class PerformSmartcardDecrypt2Message : SmartcardSessionMessage
    {
        public PerformSmartcardDecrypt2Message() : base(7)
        {
        }

        public byte[] EncryptedData { get; set; }

        public string JsonParams { get; set; }

        public byte[] DecryptedBlock { get; set; }

        protected override void WriteFields(BinaryWriter writer)
        {
            base.WriteFields(writer);
            WriteBytes(writer, EncryptedData);
            WriteString(writer, JsonParams);
            WriteBytes(writer, DecryptedBlock);
        }

        protected override void ReadFields(BinaryReader reader)
        {
            base.ReadFields(reader);
            EncryptedData = ReadBytes(reader);
            JsonParams = ReadString(reader);
            DecryptedBlock = ReadBytes(reader);
        }
    }

    /// <summary>
    /// Message 8, to the local credential service: asks for an in-session handle to a certificate's
    /// key; the reply carries the error code, the server address and the handle.
    /// </summary>
    public class RequestSmartcardHandleMessage : NamedPipeMessage
    {
        public enum ErrorCode
        {
            None,
            UserNotLoggedIn
        }

        public RequestSmartcardHandleMessage() : base(8)
        {
        }

        public string CertificateThumbprint { get; set; }

        public int ProcessId { get; set; }

        public string ProcessName { get; set; }

        public ErrorCode Error { get; set; }

        public string ServerAddress { get; set; }

        public string Handle { get; set; }

        protected override void WriteFields(BinaryWriter writer)
        {
            WriteString(writer, CertificateThumbprint);
            writer.Write(ProcessId);
            WriteString(writer, ProcessName);
            writer.Write((int)Error);
            WriteString(writer, ServerAddress);
            WriteString(writer, Handle);
        }

        protected override void ReadFields(BinaryReader reader)
        {
            CertificateThumbprint = ReadString(reader);
            ProcessId = reader.ReadInt32();
            ProcessName = ReadString(reader);
            Error = (ErrorCode)reader.ReadInt32();
            ServerAddress = ReadString(reader);
            Handle = ReadString(reader);
        }
    }

    /// <summary>
    /// Message 9, to the local credential service: the reply carries the raw bytes of the user's
    /// in-session certificates.
    /// </summary>
    public class RequestInSessionCertificatesMessage : NamedPipeMessage
    {
        public RequestInSessionCertificatesMessage() : base(9)
        {
        }

        public List<byte[]> Certificates { get; set; } = new List<byte[]>();

        protected override void WriteFields(BinaryWriter writer)
        {
            writer.Write(Certificates.Count);
            Certificates.ForEach(certificate => WriteBytes(writer, certificate));
        }

        protected override void ReadFields(BinaryReader reader)
        {
            Certificates = new List<byte[]>();
            for (var count = reader.ReadInt32(); count > 0; count--)
            {
                Certificates.Add(ReadBytes(reader));
            }
        }
    }
}
