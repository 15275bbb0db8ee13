using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Oiw;
using Org.BouncyCastle.Asn1.X509;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;

namespace UsbDriverTool
{
    public static class CatalogFile
    {
        const string CatalogNameValueId = "1.3.6.1.4.1.311.12.2.1";

        // The catalog is a PKCS#7 SignedData, with no signer yet, holding a catalog trust list.
        public static string GenerateCatalogFileForInfFile(string infFile, string hardwareId)
        {
            string directory = Path.GetDirectoryName(infFile);
            var entry = File.ReadAllLines(infFile).Select(l => l.Split('=')).First(p => p.Length == 2 && p[0].Trim().ToLower() == "catalogfile");
            string catalogPath = Path.Combine(directory, entry[1].Trim());

            var members = new Asn1EncodableVector();
            foreach (var file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
            {
                byte[] hash;
                using (var sha1 = SHA1.Create())
                    hash = sha1.ComputeHash(File.ReadAllBytes(file));
                Asn1Encodable indirectData = new DerSequence(new DerSequence(new DerObjectIdentifier("1.3.6.1.4.1.311.2.1.25")), new DerSequence(new AlgorithmIdentifier(OiwObjectIdentifiers.IdSha1, DerNull.Instance), new DerOctetString(hash)));
                members.Add(new DerSequence(new DerOctetString(Encoding.Unicode.GetBytes(BitConverter.ToString(hash).Replace("-", ""))), new DerSet(
                    new Attribute(new DerObjectIdentifier(CatalogNameValueId), new DerSet(NameValue("File", Path.GetFileName(file)))),
                    new Attribute(new DerObjectIdentifier("1.3.6.1.4.1.311.2.1.4"), new DerSet(indirectData)))));
            }

            var trustList = new DerSequence(
                new DerSequence(new DerObjectIdentifier("1.3.6.1.4.1.311.12.1.1")),
                new DerOctetString(Guid.NewGuid().ToByteArray()),
                new DerUtcTime(DateTime.UtcNow, 2049),
                new AlgorithmIdentifier(new DerObjectIdentifier("1.3.6.1.4.1.311.12.1.2"), DerNull.Instance),
                new DerSequence(members),
                new DerTaggedObject(0, new DerSequence(CatalogAttribute("OSAttr", "2:6.1,2:6.2,2:6.3,2:10.0"), CatalogAttribute("HWID1", hardwareId))));
            // Version 1 holds the content as it is, not in an octet string.
            var signedData = new DerSequence(new DerInteger(1), new DerSet(), new ContentInfo(new DerObjectIdentifier("1.3.6.1.4.1.311.10.1"), trustList), new DerSet());
            File.WriteAllBytes(catalogPath, new ContentInfo(CmsObjectIdentifiers.SignedData, signedData).GetDerEncoded());
            return catalogPath;
        }

        static Asn1Encodable NameValue(string name, string value)
        {
            return new DerSequence(new DerBmpString(name), new DerInteger(0x10010001), new DerOctetString(Encoding.Unicode.GetBytes(value + "\0")));
        }

        // Catalog attributes are stored as extensions of the trust list.
        static Asn1Encodable CatalogAttribute(string name, string value)
        {
            return new DerSequence(new DerObjectIdentifier(CatalogNameValueId), new DerOctetString(NameValue(name, value)));
        }
    }
}
