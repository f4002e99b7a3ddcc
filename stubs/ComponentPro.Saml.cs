// Stand-in for ComponentPro's SAML library, which no package registry serves: the members that src/ calls,
// written on the framework's System.Xml and System.Security.Cryptography.Xml (SignedXml, EncryptedXml).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace ComponentPro.Saml
{
    public class SamlException : Exception
    {
        public SamlException(String message) : base(message)
        {}
    }
}

namespace ComponentPro.Saml.Binding
{
    public static class SamlBindingUri
    {
        public const String HttpPost = "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST";
    }
}

namespace ComponentPro.Saml2
{
    internal static class SamlXml
    {
        public const String Protocol = "urn:oasis:names:tc:SAML:2.0:protocol";
        public const String Assertion = "urn:oasis:names:tc:SAML:2.0:assertion";

        public static IEnumerable<XmlElement> Children(this XmlElement element, String localName, String ns)
        {
            return element.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == localName && e.NamespaceURI == ns);
        }

        public static XmlDocument Load(String xml)
        {
            XmlDocument document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(xml);
            return document;
        }
    }

    public class Issuer
    {
        public String Value;

        public Issuer(String value)
        {
            Value = value;
        }
    }

    public class AuthnRequest
    {
        private readonly String id = "_" + Guid.NewGuid().ToString("N");
        private XmlDocument signed;

        public Issuer Issuer { get; set; }
        public String Destination { get; set; }
        public DateTime IssueInstant { get; set; }
        public String ProtocolBinding { get; set; }
        public String Version { get; set; }
        public bool ForceAuthn { get; set; }
        public String AssertionConsumerServiceUrl { get; set; }

        private XmlDocument ToXml()
        {
            XmlDocument document = new XmlDocument();
            XmlElement root = document.CreateElement("samlp", "AuthnRequest", SamlXml.Protocol);
            document.AppendChild(root);
            root.SetAttribute("ID", id);
            root.SetAttribute("Version", Version);
            root.SetAttribute("IssueInstant", XmlConvert.ToString(IssueInstant, XmlDateTimeSerializationMode.Utc));
            root.SetAttribute("Destination", Destination);
            root.SetAttribute("ForceAuthn", XmlConvert.ToString(ForceAuthn));
            root.SetAttribute("ProtocolBinding", ProtocolBinding);
            root.SetAttribute("AssertionConsumerServiceURL", AssertionConsumerServiceUrl);
            XmlElement issuer = document.CreateElement("saml", "Issuer", SamlXml.Assertion);
            issuer.InnerText = Issuer == null ? String.Empty : Issuer.Value;
            root.AppendChild(issuer);
            return document;
        }

        // Enveloped signature over the request, placed after the Issuer as SAML's schema orders it.
        public void Sign(X509Certificate2 certificate)
        {
            XmlDocument document = ToXml();
            SignedXml signedXml = new SignedXml(document) { SigningKey = certificate.GetRSAPrivateKey() };
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
            signedXml.SignedInfo.SignatureMethod = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
            Reference reference = new Reference("#" + id) { DigestMethod = "http://www.w3.org/2001/04/xmlenc#sha256" };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            reference.AddTransform(new XmlDsigExcC14NTransform());
            signedXml.AddReference(reference);
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
            signedXml.ComputeSignature();
            XmlElement root = document.DocumentElement;
            root.InsertAfter(document.ImportNode(signedXml.GetXml(), true), root.FirstChild);
            signed = document;
        }

        public String ToBase64String()
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes((signed ?? ToXml()).OuterXml));
        }
    }

    public class Response
    {
        private readonly XmlDocument document;

        public Response(String xml)
        {
            document = SamlXml.Load(xml);
        }

        // True only when the Response's own signature covers the whole Response and checks against the certificate's key.
        public bool Validate(X509Certificate2 certificate)
        {
            XmlElement root = document.DocumentElement;
            XmlElement signature = root.Children("Signature", SignedXml.XmlDsigNamespaceUrl).FirstOrDefault();
            if (signature == null)
            {
                return false;
            }

            SignedXml signedXml = new SignedXml(root);
            signedXml.LoadXml(signature);
            String uri = signedXml.SignedInfo.References.Count == 1 ? ((Reference)signedXml.SignedInfo.References[0]).Uri : null;
            return (uri == String.Empty || uri == "#" + root.GetAttribute("ID")) && signedXml.CheckSignature(certificate, true);
        }

        public IList<Assertion> GetAssertions()
        {
            return document.DocumentElement.Children("Assertion", SamlXml.Assertion).Select(e => new Assertion(e)).ToList();
        }

        public IList<EncryptedAssertion> GetEncryptedAssertions()
        {
            return document.DocumentElement.Children("EncryptedAssertion", SamlXml.Assertion).Select(e => new EncryptedAssertion(e)).ToList();
        }

        public String GetXml()
        {
            return document.OuterXml;
        }
    }

    public class NameId
    {
        public String NameIdentifier { get; set; }
    }

    public class Subject
    {
        public NameId NameId { get; set; }
    }

    public class Conditions
    {
        private readonly XmlElement element;

        internal Conditions(XmlElement element)
        {
            this.element = element;
        }

        private DateTime? GetTime(String name)
        {
            String value = element == null ? String.Empty : element.GetAttribute(name);
            return value.Length == 0 ? (DateTime?)null : XmlConvert.ToDateTime(value, XmlDateTimeSerializationMode.Utc);
        }

        public bool IsWithinTimePeriod(TimeSpan skew)
        {
            DateTime now = DateTime.UtcNow;
            DateTime? notBefore = GetTime("NotBefore");
            DateTime? notOnOrAfter = GetTime("NotOnOrAfter");
            return (notBefore == null || now >= notBefore.Value - skew) && (notOnOrAfter == null || now < notOnOrAfter.Value + skew);
        }
    }

    public class Assertion
    {
        public Subject Subject { get; private set; }
        public Conditions Conditions { get; private set; }

        internal Assertion(XmlElement element)
        {
            XmlElement subject = element["Subject", SamlXml.Assertion];
            XmlElement nameId = subject == null ? null : subject["NameID", SamlXml.Assertion];
            Subject = new Subject { NameId = new NameId { NameIdentifier = nameId == null ? null : nameId.InnerText } };
            Conditions = new Conditions(element["Conditions", SamlXml.Assertion]);
        }
    }

    public class EncryptedAssertion
    {
        private readonly XmlElement element;

        internal EncryptedAssertion(XmlElement element)
        {
            this.element = element;
        }

        // The algorithms that the EncryptedData and its EncryptedKey name decide; the key decrypts the session key.
        public Assertion Decrypt(AsymmetricAlgorithm key, EncryptionMethod method)
        {
            EncryptedData data = new EncryptedData();
            data.LoadXml(element.Children("EncryptedData", EncryptedXml.XmlEncNamespaceUrl).First());
            EncryptedKey encryptedKey = data.KeyInfo.OfType<KeyInfoEncryptedKey>().Select(k => k.EncryptedKey).FirstOrDefault();
            if (encryptedKey == null)
            {
                encryptedKey = new EncryptedKey();
                encryptedKey.LoadXml(element.Children("EncryptedKey", EncryptedXml.XmlEncNamespaceUrl).First());
            }

            SymmetricAlgorithm sessionKey = data.EncryptionMethod.KeyAlgorithm == EncryptedXml.XmlEncTripleDESUrl ? (SymmetricAlgorithm)TripleDES.Create() : Aes.Create();
            sessionKey.Key = EncryptedXml.DecryptKey(encryptedKey.CipherData.CipherValue, (RSA)key,
                encryptedKey.EncryptionMethod.KeyAlgorithm == EncryptedXml.XmlEncRSAOAEPUrl);
            byte[] plain = new EncryptedXml().DecryptData(data, sessionKey);
            return new Assertion(SamlXml.Load(Encoding.UTF8.GetString(plain)).DocumentElement);
        }
    }
}
