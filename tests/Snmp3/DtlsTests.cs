/*
 * Runs a version-three Get over DTLS between an Agent and a Manager that each present a
 * self-signed certificate and accept only the other's. It then swaps in an unknown client
 * certificate and checks that the handshake is refused. MakeCertificate builds each certificate
 * with BouncyCastle and converts it into an X509Certificate2 that carries its private key. The
 * agent's Error event is where the refusal reason is observed.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using QuateTec;
using Xunit;

namespace Briderix.Tests.Snmp3
{
    [Collection("Snmp")]
    public class DtlsTests
    {
        /// <summary>
        /// Generates a 1024-bit RSA pair and a certificate whose issuer and subject are both
        /// CN=name, so it signs itself. Validity runs from a day before now to a day after, and the
        /// serial comes from the current tick count.
        /// </summary>
        static X509Certificate2 MakeCertificate(string name)
        {
            var random = new SecureRandom();
            var keyGenerator = new RsaKeyPairGenerator();
            keyGenerator.Init(new KeyGenerationParameters(random, 1024));
            AsymmetricCipherKeyPair keys = keyGenerator.GenerateKeyPair();
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ValueOf(DateTime.Now.Ticks));
            generator.SetIssuerDN(new X509Name("CN=" + name));
            generator.SetSubjectDN(new X509Name("CN=" + name));
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(1));
            generator.SetPublicKey(keys.Public);
            Org.BouncyCastle.X509.X509Certificate certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private, random));
            // The certificate and key go through a PKCS#12 blob because loading those bytes gives
            // the X509Certificate2 its private key. Exportable marks that key as exportable.
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry(name, new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(certificate) });
            using (var stream = new MemoryStream())
            {
                store.Save(stream, "test".ToCharArray(), random);
                return new X509Certificate2(stream.ToArray(), "test", X509KeyStorageFlags.Exportable);
            }
        }

        [Fact]
        public void AgentAnswersOverDtlsAndRejectedCertificateEndsHandshake()
        {
            X509Certificate2 agentCertificate = MakeCertificate("agent"), managerCertificate = MakeCertificate("manager"), stranger = MakeCertificate("stranger");
            Agent agent = new Agent();
            agent.Transport = Transport.DTLS;
            agent.ServerCertificateChain = new X509Certificate2Collection(agentCertificate);
            // Each side compares certificate hashes, so only the one expected certificate passes,
            // whatever the chain errors say.
            agent.ValidationCallback = (sender, certificate, chain, errors) => certificate.GetCertHashString() == managerCertificate.GetCertHashString();
            Exception handshakeError = null;
            var failed = new ManualResetEvent(false);
            agent.Error += (sender, e) => { handshakeError = e.GetException(); failed.Set(); };
            agent.Variables.Add(new Variable(UsmTests.SysName, new QuateTec.SimpleType.OctetString("agent-name")));
            agent.Start((a, request, state) => a.Send(a.CreateResponse(request), request.Origin), new System.Net.IPEndPoint(IPAddress.Loopback, 0), false, null);
            try
            {
                var target = (System.Net.IPEndPoint)agent.Socket.LocalEndPoint;
                Manager manager = new Manager();
                manager.Transport = Transport.DTLS;
                manager.ClientCertificateChain = new X509Certificate2Collection(managerCertificate);
                manager.ValidationCallback = (sender, certificate, chain, errors) => certificate.GetCertHashString() == agentCertificate.GetCertHashString();
                // UsmTests.Get opens a new socket on each call, so the later call goes out on a
                // fresh socket with whatever chain the manager holds by then.
                ResponseMessage response = UsmTests.Get(manager, target, new User("user"));
                Assert.Equal("agent-name", response.Variables[0].Value.ToString());

                manager.ClientCertificateChain = new X509Certificate2Collection(stranger);
                // The agent's callback rejects the stranger's hash, so the manager's Get throws.
                // The agent reports the failure through Error, with the reason in InnerException.
                Assert.ThrowsAny<Exception>(() => UsmTests.Get(manager, target, new User("user")));
                Assert.True(failed.WaitOne(5000));
                Assert.Equal("Certificate failed authentication", handshakeError.InnerException.Message);
            }
            finally { agent.Close(); }
        }
    }
}
