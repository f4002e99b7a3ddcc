/*
 * xUnit tests for SAMLUtils, SAMLSettings, CertificateUtils and DPAPI, in which the tests take the
 * IdP's part themselves. Helpers build assertions as text, encrypt one of them to sp.pfx and sign
 * the whole Response with idp.pfx. Requests are decoded back to XML and inspected. Every settings
 * object comes from one helper that varies only request signing, the signing certificate and
 * assertion decryption.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Web;
using System.Xml;
using BoardSAMLUtils;
using ComponentPro.Saml;
using Xunit;

namespace BoardSAMLUtils.Tests
{
    public class SAMLUtilsTests
    {
        private const String Saml = "urn:oasis:names:tc:SAML:2.0:assertion";
        /// <summary>
        /// Resolved against the test run's base directory, so the data folder must sit beside the
        /// built test assembly.
        /// </summary>
        private static readonly String IdpPfx = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "idp.pfx");
        private static readonly String SpPfx = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "sp.pfx");

        /// <summary>
        /// Only these three parameters vary between tests; every other constructor argument is
        /// fixed, and UseSHA256 is switched on for all of them.
        /// </summary>
        private static SAMLSettings Settings(bool signRequest, String signCertificatePath, bool decryptAssertions)
        {
            return new SAMLSettings("https://idp.example.com/sso", IdpPfx, "https://sp.example.com", "https://sp.example.com/issuer",
                signRequest, signCertificatePath, "secret", null, false, SpPfx, "secret", null, decryptAssertions, DateTime.UtcNow,
                "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST", "2.0", true, "https://sp.example.com/acs") { UseSHA256 = true };
        }

        /// <summary>
        /// Whitespace is kept so that the exact text a signature was computed over survives
        /// parsing.
        /// </summary>
        private static XmlDocument Load(String xml)
        {
            XmlDocument document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(xml);
            return document;
        }

        // The IdP's side: an assertion for the user that ends at the given time.
        private static String Assertion(String user, DateTime notOnOrAfter)
        {
            return "<saml:Assertion xmlns:saml='" + Saml + "' ID='_" + user + "' Version='2.0'><saml:Subject><saml:NameID>" + user
                + "</saml:NameID></saml:Subject><saml:Conditions NotBefore='" + XmlConvert.ToString(DateTime.UtcNow.AddMinutes(-10), XmlDateTimeSerializationMode.Utc)
                + "' NotOnOrAfter='" + XmlConvert.ToString(notOnOrAfter, XmlDateTimeSerializationMode.Utc) + "'/></saml:Assertion>";
        }

        // A Response with the assertions, and one encrypted to sp.pfx for encryptedUser, signed by idp.pfx.
        private static XmlDocument SignedResponse(String encryptedUser, params String[] assertions)
        {
            X509Certificate2 idp = new X509Certificate2(IdpPfx, String.Empty);
            XmlDocument document = Load("<samlp:Response xmlns:samlp='urn:oasis:names:tc:SAML:2.0:protocol' ID='_response' Version='2.0'>"
                + String.Concat(assertions) + "</samlp:Response>");
            if (encryptedUser != null)
            {
                // The encrypted user's assertion stays valid for five more minutes.
                // EncryptedXml.Encrypt wraps a fresh session key with the certificate's public
                // key, so only sp.pfx's private key can open it.
                EncryptedData data = new EncryptedXml().Encrypt(Load(Assertion(encryptedUser, DateTime.UtcNow.AddMinutes(5))).DocumentElement, new X509Certificate2(SpPfx, "secret"));
                XmlElement encrypted = document.CreateElement("saml", "EncryptedAssertion", Saml);
                encrypted.AppendChild(document.ImportNode(data.GetXml(), true));
                document.DocumentElement.AppendChild(encrypted);
            }

            // Signing comes after the encrypted assertion is appended, so the digest covers it.
            // The enveloped transform leaves the Signature element itself out of the digest, and
            // any edit made after this point makes the check fail.
            SignedXml signedXml = new SignedXml(document) { SigningKey = idp.GetRSAPrivateKey() };
            Reference reference = new Reference("#_response");
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            reference.AddTransform(new XmlDsigExcC14NTransform());
            signedXml.AddReference(reference);
            signedXml.ComputeSignature();
            document.DocumentElement.AppendChild(document.ImportNode(signedXml.GetXml(), true));
            return document;
        }

        /// <summary>
        /// Undoes the request's encoding in reverse order: strip the SAMLRequest= prefix,
        /// URL-decode, Base64-decode, then read the bytes as UTF-8 XML.
        /// </summary>
        private static XmlDocument DecodeRequest(SAMLAuthenticationRequest request)
        {
            Assert.StartsWith("SAMLRequest=", request.SAMLRequest);
            String base64 = HttpUtility.UrlDecode(request.SAMLRequest.Substring("SAMLRequest=".Length));
            return Load(Encoding.UTF8.GetString(Convert.FromBase64String(base64)));
        }

        [Fact]
        public void SettingsSurviveTheirFile()
        {
            SAMLSettings settings = Settings(true, SpPfx, true);
            String file = Path.GetTempFileName();
            settings.SerializeSAMLSettings(file);
            SAMLSettings read = new SAMLSettings().DeserializeSAMLSettings(file);
            File.Delete(file);

            // Reflection compares every public field of the original and the read-back copy, so
            // fields are checked without being named here.
            foreach (System.Reflection.FieldInfo field in typeof(SAMLSettings).GetFields())
            {
                Assert.Equal(field.GetValue(settings), field.GetValue(read));
            }
        }

        [Fact]
        public void CertificatesLoadFromPfxOnlyWithTheirPassword()
        {
            // CreateCertificate reports a wrong password, a missing file or a null path by
            // returning null rather than throwing.
            Assert.True(CertificateUtils.CreateCertificate(SpPfx, "secret", null).HasPrivateKey);
            Assert.Null(CertificateUtils.CreateCertificate(SpPfx, "wrong", null));
            Assert.Null(CertificateUtils.CreateCertificate(SpPfx + ".missing", "secret", null));
            Assert.Null(CertificateUtils.CreateCertificate(null, null, null));
        }

        [Fact]
        public void TokensAreProtectedAndComeBack()
        {
            String token = SAMLUtils.GetEncodedToken("alice@example.com");
            Assert.NotEqual("alice@example.com", token);
            Assert.Equal("alice@example.com", SAMLUtils.DecodeToken(token));
            // Empty input encodes to empty, and a null token decodes to empty instead of failing.
            Assert.Equal(String.Empty, SAMLUtils.GetEncodedToken(String.Empty));
            Assert.Equal(String.Empty, SAMLUtils.DecodeToken(null));
            // Data encrypted with one second argument cannot be decrypted with a different one.
            Assert.ThrowsAny<CryptographicException>(() => DPAPI.Decrypt(DPAPI.Encrypt("alice", "one"), "two"));
        }

        [Fact]
        public void RequestCarriesTheSettings()
        {
            SAMLAuthenticationRequest request = SAMLUtils.CreateAuthenticationRequest(Settings(false, null, false));
            XmlElement root = DecodeRequest(request).DocumentElement;

            Assert.Equal("https://idp.example.com/sso", request.IDP_URL);
            Assert.Equal("AuthnRequest", root.LocalName);
            Assert.Equal("https://idp.example.com/sso", root.GetAttribute("Destination"));
            Assert.Equal("https://sp.example.com/issuer", root["Issuer", Saml].InnerText);
            Assert.Equal("true", root.GetAttribute("ForceAuthn"));
            Assert.Equal("urn:oasis:names:tc:SAML:2.0:bindings:HTTP-POST", root.GetAttribute("ProtocolBinding"));
            Assert.Equal("https://sp.example.com/acs", root.GetAttribute("AssertionConsumerServiceURL"));
            Assert.Equal("2.0", root.GetAttribute("Version"));
            // Without request signing, no XML signature may appear anywhere in the request.
            Assert.Empty(root.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl));
        }

        [Fact]
        public void SignedRequestChecksAgainstTheSigningCertificate()
        {
            XmlDocument document = DecodeRequest(SAMLUtils.CreateAuthenticationRequest(Settings(true, SpPfx, false)));
            SignedXml signedXml = new SignedXml(document);
            signedXml.LoadXml((XmlElement)document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);

            // verifySignatureOnly is true, so only the signature is checked against sp.pfx's key
            // and the certificate chain is not validated.
            Assert.True(signedXml.CheckSignature(new X509Certificate2(SpPfx, "secret"), true));
            // A signing certificate that cannot be loaded surfaces as SamlException.
            Assert.Throws<SamlException>(() => SAMLUtils.CreateAuthenticationRequest(Settings(true, SpPfx + ".missing", false)));
        }

        [Fact]
        public void ResponseGivesTheUserNamesOfItsAssertions()
        {
            // alice is valid for five more minutes, bob expired two minutes ago, and carol is the
            // encrypted assertion.
            String response = SignedResponse("carol", Assertion("alice", DateTime.UtcNow.AddMinutes(5)), Assertion("bob", DateTime.UtcNow.AddMinutes(-2))).OuterXml;

            // bob is still accepted, so expiry is judged with some tolerance; without decryption,
            // carol's EncryptedAssertion is left out.
            Assert.Equal(new[] { "alice", "bob" }, SAMLUtils.ProcessSAMLResponse(response, Settings(false, null, false)));
            // Decrypted assertions come after the plain ones in the result.
            Assert.Equal(new[] { "alice", "bob", "carol" }, SAMLUtils.ProcessSAMLResponse(response, Settings(false, null, true)));
        }

        [Fact]
        public void ResponseIsRefusedWhenAlteredExpiredOrMissing()
        {
            XmlDocument altered = SignedResponse(null, Assertion("alice", DateTime.UtcNow.AddMinutes(5)));
            // Editing the NameID after signing changes the digest, so the Response's signature no
            // longer checks.
            altered.GetElementsByTagName("NameID", Saml)[0].InnerText = "mallory";
            // Expired four minutes ago; together with bob's accepted two-minute case, the tests
            // expect a tolerance of more than two and less than four minutes.
            String expired = SignedResponse(null, Assertion("alice", DateTime.UtcNow.AddMinutes(-4))).OuterXml;

            Assert.Throws<SamlException>(() => SAMLUtils.ProcessSAMLResponse(altered.OuterXml, Settings(false, null, false)));
            Assert.Throws<SamlException>(() => SAMLUtils.ProcessSAMLResponse(expired, Settings(false, null, false)));
            // An empty response gives ArgumentNullException rather than SamlException.
            Assert.Throws<ArgumentNullException>(() => SAMLUtils.ProcessSAMLResponse(String.Empty, Settings(false, null, false)));
        }
    }
}
