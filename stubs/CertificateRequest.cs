// Stand-in for System.Security.Cryptography.X509Certificates.CertificateRequest, which Mono 6.8
// lacks; compiled only into non-Windows builds. It has the two members that NativeUpdateTests
// calls and builds a real self-signed certificate with Mono.Security.
using System.Security.Cryptography;

namespace System.Security.Cryptography.X509Certificates {
    internal sealed class CertificateRequest {
        readonly string subject;
        readonly RSA key;
        readonly HashAlgorithmName hash;

        // Only PKCS#1 v1.5 signatures are made, so the padding is not kept.
        internal CertificateRequest(string subjectName, RSA rsa, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding) {
            subject = subjectName;
            key = rsa;
            hash = hashAlgorithm;
        }

        internal X509Certificate2 CreateSelfSigned(DateTimeOffset notBefore, DateTimeOffset notAfter) {
            var serial = new byte[16];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(serial);
            serial[0] &= 0x7f;
            var builder = new Mono.Security.X509.X509CertificateBuilder(3) {
                SerialNumber = serial,
                IssuerName = subject,
                SubjectName = subject,
                NotBefore = notBefore.UtcDateTime,
                NotAfter = notAfter.UtcDateTime,
                SubjectPublicKey = key,
                Hash = hash.Name
            };
            // X509Certificate2 takes its private key only from PKCS#12 on Mono, so the certificate
            // and key travel through one under a throw-away password.
            string password = Guid.NewGuid().ToString("N");
            var bundle = new Mono.Security.X509.PKCS12 { Password = password };
            bundle.AddCertificate(new Mono.Security.X509.X509Certificate(builder.Sign(key)));
            bundle.AddPkcs8ShroudedKeyBag(key);
            return new X509Certificate2(bundle.GetBytes(), password);
        }
    }
}
