using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace UsbDriverTool
{
    public static class CertificateHelper
    {
        public static void InstallTemporaryCertificateAndSignFile(string file, string subject)
        {
            var keyGenerator = new RsaKeyPairGenerator();
            keyGenerator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            var keys = keyGenerator.GenerateKeyPair();

            var name = new X509Name("CN=" + subject);
            var certificateGenerator = new X509V3CertificateGenerator();
            certificateGenerator.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            certificateGenerator.SetIssuerDN(name);
            certificateGenerator.SetSubjectDN(name);
            certificateGenerator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            certificateGenerator.SetNotAfter(DateTime.UtcNow.AddYears(10));
            certificateGenerator.SetPublicKey(keys.Public);
            certificateGenerator.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(KeyPurposeID.id_kp_codeSigning));
            var certificate = certificateGenerator.Generate(new Asn1SignatureFactory("SHA256WithRSA", keys.Private));

            // TrustedPublisher lets Windows install drivers signed with it without asking.
            foreach (var storeName in new[] { StoreName.Root, StoreName.TrustedPublisher })
            {
                var store = new X509Store(storeName, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                store.Add(new X509Certificate2(certificate.GetEncoded()));
                store.Close();
            }

            var signedData = new CmsSignedData(File.ReadAllBytes(file));
            var signer = new CmsSignedDataGenerator();
            signer.AddSigner(keys.Private, certificate, CmsSignedGenerator.DigestSha1);
            signer.AddCertificates(CollectionUtilities.CreateStore(new[] { certificate }));
            // The signer is made for the content alone, and the file keeps its PKCS#7 form.
            var signature = SignedData.GetInstance(signer.Generate(signedData.SignedContentType.Id, signedData.SignedContent, false).ContentInfo.Content);
            var signed = new DerSequence(new DerInteger(1), signature.DigestAlgorithms, SignedData.GetInstance(signedData.ContentInfo.Content).EncapContentInfo, new DerTaggedObject(false, 0, signature.Certificates), signature.SignerInfos);
            File.WriteAllBytes(file, new ContentInfo(CmsObjectIdentifiers.SignedData, signed).GetDerEncoded());
        }
    }
}
