// Stand-in for the Revit Server model and local services (the WCF servers that the client proxies of Proxy/ call),
// which are not part of this project. A plain net.tcp listener on loopback: it speaks .NET message framing (duplex
// sessions of the buffered bindings, singleton exchanges of the streamed ones), decodes and encodes with WCF's own binary
// message encoder, upgrades to TLS with a self-signed certificate for the secured bindings, and answers the model
// service's size request with the size of the file it names. A request it cannot answer drops the connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Threading.Tasks;

using Autodesk.RevitServer.Enterprise.Common.ClientServer.DataContract.Message;
using Autodesk.RevitServer.Enterprise.Common.ClientServer.ServiceContract.Model;

namespace RevitServer.Stubs
{
    public sealed class ModelServiceHost : IDisposable
    {
        /// <summary>
        /// What one request was: the address it was sent to (framing via), the one it was addressed to (To header), whether over TLS
        /// </summary>
        public class ReceivedRequest
        {
            public string Via { get; set; }
            public Uri To { get; set; }
            public string Action { get; set; }
            public bool OverTls { get; set; }
        }

        private readonly TcpListener mListener = new TcpListener(IPAddress.Loopback, 0);
        private readonly X509Certificate2 mCertificate = CreateCertificate();
        private readonly MessageEncoderFactory mEncoderFactory = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory();
        private readonly BufferManager mBufferManager = BufferManager.CreateBufferManager(0, int.MaxValue);
        private readonly OperationDescription mGetSize = ContractDescription.GetContract(typeof(IModelService)).Operations.Find("GetSize");
        private readonly List<ReceivedRequest> mRequests = new List<ReceivedRequest>();

        public ModelServiceHost()
        {
            mListener.Start();
            Task.Run(AcceptConnections);
        }

        /// <summary>
        /// The node name the proxies are given: localhost and the port listened on
        /// </summary>
        public string Node
        {
            get { return "localhost:" + ((IPEndPoint)mListener.LocalEndpoint).Port; }
        }

        /// <summary>
        /// The self-signed certificate (DNS name localhost) presented to the secured bindings
        /// </summary>
        public X509Certificate2 Certificate
        {
            get { return mCertificate; }
        }

        public IList<ReceivedRequest> Requests
        {
            get { lock (mRequests) { return mRequests.ToList(); } }
        }

        public void Dispose()
        {
            mListener.Stop();
        }

        private static X509Certificate2 CreateCertificate()
        {
            using (RSA key = RSA.Create(2048))
            {
                CertificateRequest request = new CertificateRequest("CN=localhost, OU=" + Guid.NewGuid().ToString("N"), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // key identifiers let the chain builder tell this root from other roots of the same name
                X509SubjectKeyIdentifierExtension keyIdentifier = new X509SubjectKeyIdentifierExtension(request.PublicKey, false);
                request.CertificateExtensions.Add(keyIdentifier);
                request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromSubjectKeyIdentifier(keyIdentifier));
                SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
                names.AddDnsName("localhost");
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                using (X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(7)))
                {
                    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
                }
            }
        }

        private async Task AcceptConnections()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await mListener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                client.NoDelay = true;
                try
                {
                    ServeRecords(client.GetStream());
                }
                catch (Exception)
                {
                    // the connection is reset, as by a failing server
                    client.LingerState = new LingerOption(true, 0);
                }
            }
        }

        /// <summary>
        /// Reads the framing records of one connection and answers them ([MC-NMF] record types)
        /// </summary>
        private void ServeRecords(Stream stream)
        {
            string via = null;
            int mode = 0;
            MessageEncoder encoder = null;
            while (true)
            {
                int record = stream.ReadByte();
                switch (record)
                {
                    case -1:
                        return;
                    case 0x00: // version
                        ReadBytes(stream, 2);
                        break;
                    case 0x01: // mode: 1 singleton unsized (streamed), 2 duplex session (buffered)
                        mode = ReadBytes(stream, 1)[0];
                        break;
                    case 0x02: // via
                        via = ReadString(stream);
                        break;
                    case 0x03: // known encoding: 8 binary with in-band dictionary (session), 7 binary
                        encoder = (ReadBytes(stream, 1)[0] == 0x08) ? mEncoderFactory.CreateSessionEncoder() : mEncoderFactory.Encoder;
                        break;
                    case 0x09: // upgrade request: TLS
                        ReadString(stream);
                        stream.WriteByte(0x0A);
                        SslStream tls = new SslStream(stream);
                        tls.AuthenticateAsServer(mCertificate);
                        stream = tls;
                        break;
                    case 0x0C: // preamble end: ack
                        stream.WriteByte(0x0B);
                        stream.Flush();
                        break;
                    case 0x06: // sized envelope
                        byte[] reply = Answer(via, stream is SslStream, encoder, ReadBytes(stream, ReadInt(stream)));
                        stream.WriteByte(0x06);
                        WriteInt(stream, reply.Length);
                        stream.Write(reply, 0, reply.Length);
                        stream.Flush();
                        break;
                    case 0x05: // unsized envelope: chunks up to an empty one; the reply is the end of the exchange
                        MemoryStream chunks = new MemoryStream();
                        for (int size = ReadInt(stream); size > 0; size = ReadInt(stream))
                        {
                            chunks.Write(ReadBytes(stream, size));
                        }
                        byte[] streamedReply = Answer(via, stream is SslStream, encoder, chunks.ToArray());
                        stream.WriteByte(0x05);
                        WriteInt(stream, streamedReply.Length);
                        stream.Write(streamedReply, 0, streamedReply.Length);
                        stream.WriteByte(0x00);
                        stream.WriteByte(0x07);
                        stream.Flush();
                        break;
                    case 0x07: // end
                        if (mode == 0x02)
                        {
                            stream.WriteByte(0x07);
                            stream.Flush();
                            return;
                        }
                        break;
                    default:
                        throw new InvalidDataException("Unexpected framing record " + record);
                }
            }
        }

        private byte[] Answer(string via, bool overTls, MessageEncoder encoder, byte[] data)
        {
            byte[] buffer = mBufferManager.TakeBuffer(data.Length);
            Buffer.BlockCopy(data, 0, buffer, 0, data.Length);
            using (Message request = encoder.ReadMessage(new ArraySegment<byte>(buffer, 0, data.Length), mBufferManager))
            {
                lock (mRequests)
                {
                    mRequests.Add(new ReceivedRequest { Via = via, To = request.Headers.To, Action = request.Headers.Action, OverTls = overTls });
                }

                using (Message reply = Reply(request))
                {
                    reply.Headers.RelatesTo = request.Headers.MessageId;
                    ArraySegment<byte> bytes = encoder.WriteMessage(reply, int.MaxValue, mBufferManager);
                    byte[] result = bytes.ToArray();
                    mBufferManager.ReturnBuffer(bytes.Array);
                    return result;
                }
            }
        }

        private Message Reply(Message request)
        {
            if (request.Headers.Action != mGetSize.Messages[0].Action)
            {
                throw new NotSupportedException("No answer to " + request.Headers.Action);
            }

            GetSizeRequestMessage sizeRequest = (GetSizeRequestMessage)TypedMessageConverter
                .Create(typeof(GetSizeRequestMessage), mGetSize.Messages[0].Action).FromMessage(request);
            GetSizeResponseMessage response = new GetSizeResponseMessage { size = (ulong)new FileInfo(sizeRequest.strFilePath).Length };
            return TypedMessageConverter.Create(typeof(GetSizeResponseMessage), mGetSize.Messages[1].Action).ToMessage(response, request.Version);
        }

        private static byte[] ReadBytes(Stream stream, int count)
        {
            byte[] bytes = new byte[count];
            stream.ReadExactly(bytes, 0, count);
            return bytes;
        }

        /// <summary>
        /// Framing sizes: 7 bits a byte, low bits first, high bit set on all but the last byte
        /// </summary>
        private static int ReadInt(Stream stream)
        {
            int value = 0;
            for (int shift = 0; ; shift += 7)
            {
                int b = ReadBytes(stream, 1)[0];
                value |= (b & 0x7F) << shift;
                if ((b & 0x80) == 0)
                {
                    return value;
                }
            }
        }

        private static void WriteInt(Stream stream, int value)
        {
            while ((value & ~0x7F) != 0)
            {
                stream.WriteByte((byte)((value & 0x7F) | 0x80));
                value >>= 7;
            }
            stream.WriteByte((byte)value);
        }

        private static string ReadString(Stream stream)
        {
            return System.Text.Encoding.UTF8.GetString(ReadBytes(stream, ReadInt(stream)));
        }
    }
}
