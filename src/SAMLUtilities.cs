using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using ComponentPro.Saml;
using ComponentPro.Saml2;
using System.Web;
using System.Collections;
using System.Deployment.Internal.CodeSigning;
using ComponentPro.Saml.Binding;

namespace BoardSAMLUtils
{
    [Serializable]
    public class SAMLAuthenticationRequest
    {
        public String IDP_URL
        {get; set;}
        public String SAMLRequest
        {get; set;}
    }

    public static class SAMLUtils
    {
        private const string ENTROPY = "ENTROPY_PLACEHOLDER";

        private static Byte[] GetBytes(this string str)
        {
            Byte[] bytes = new Byte[str.Length * sizeof(char)];
            Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }

        private static String GetString(this Byte[] bytes)
        {
            Char[] chars = new Char[bytes.Length / sizeof(char)];
            Buffer.BlockCopy(bytes, 0, chars, 0, bytes.Length);
            return new string(chars);
        }

        // Create a SAML request
        private static AuthnRequest CreateRequest(SAMLSettings settings)
        {
            //Add the SHA256 algorithm.
            if (settings.UseSHA256)
            {
                // CryptoConfig registration is process-wide, so once any request uses SHA-256 the
                // mapping stays in place for all later requests.
                CryptoConfig.AddAlgorithm(typeof(RSAPKCS1SHA256SignatureDescription), "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256");
            }

            // Create request.
            AuthnRequest req = new AuthnRequest();
            req.Issuer = new Issuer(settings.Issuer);
            req.Destination = settings.IDPLoginURL;
            // The request time comes from settings, not the clock.
            req.IssueInstant = settings.IssueInstant;
            req.ProtocolBinding = settings.ProtocolBinding;
            req.Version = settings.Version;
            req.ForceAuthn = settings.ForceAuthentication;
            req.AssertionConsumerServiceUrl = settings.AssertionConsumerServiceUrl;

            return req;
        }

        public static String GetEncodedToken(String data)
        {
            if (String.IsNullOrEmpty(data))
            {
                return string.Empty;
            }

            // Null or empty input returns an empty string without encrypting, and DecodeToken maps
            // it back to an empty string. Other tokens can be decoded only on the machine that
            // produced them.
            return Convert.ToBase64String(DPAPI.Encrypt(data, ENTROPY));
        }

        public static String DecodeToken(String samlToken)
        {
            if (String.IsNullOrEmpty(samlToken))
            {
                return string.Empty;
            }

            // Text that is not valid Base64 throws FormatException before any decryption is tried.
            return DPAPI.Decrypt(Convert.FromBase64String(samlToken), ENTROPY);
        }

        // Create SAML request
        // This method will return a SAMLAuthenticationRequest object that contains the SAML request that needs to be sent to the IP and the location to to where the request needs to
        // be sent to.
        public static SAMLAuthenticationRequest CreateAuthenticationRequest(SAMLSettings settings)
        {
            // Create request depending on the binding type.
            AuthnRequest req = CreateRequest(settings);

            if (settings.SignRequest)
            {
                // A path takes precedence over a handle. Any null result, including blank path and
                // handle, stops the request with SamlException.
                X509Certificate2 signCert = CertificateUtils.CreateCertificate(settings.SignCertificatePath, settings.SignCertificatePassword, settings.SignCertificateHandle);
                if (signCert == null)
                {
                    throw new SamlException("Unable to create authentication request.");
                }
                // Signing comes after every field is set, because the signature covers the request
                // content.
                req.Sign(signCert);
            }

            // SAMLRequest is returned as form text, "SAMLRequest=" plus the Base64 request,
            // URL-encoded so '+', '/' and '=' survive.
            return new SAMLAuthenticationRequest
            {
                IDP_URL = settings.IDPLoginURL,
                SAMLRequest = "SAMLRequest=" + HttpUtility.UrlEncode(req.ToBase64String())
            };
        }

        // This method will validate a SAML response and parse out the valid assertions returning the user name of the individual.
        public static List<String> ProcessSAMLResponse(String strResponse, SAMLSettings settings)
        {
            Response response = null;

            try
            {
                // The IdP certificate is loaded by path only with no password, so a blank path
                // always yields null.
                X509Certificate2 idpCert = CertificateUtils.CreateCertificate(settings.IDPCertificatePath, String.Empty, String.Empty);

                // An empty response and a missing certificate raise the same exception.
                if (String.IsNullOrWhiteSpace(strResponse) || idpCert == null)
                {
                    throw new ArgumentNullException("strResponse or certificate are null");
                }

                // Create response from string.
                response = new Response(strResponse);

                // Check signature.
                if (!response.Validate(idpCert))
                {
                    throw new SamlException("Unable to Validate the Response!");
                }

                // Get assertions.
                IList<Assertion> assertions = response.GetAssertions();

                // Decrypted assertions are appended after the plain ones returned by
                // GetAssertions.
                if (settings.DecryptAssertions)
                {
                    X509Certificate2 encryptCert = CertificateUtils.CreateCertificate(settings.EncryptCertificatePath, settings.EncryptCertificatePassword, settings.EncryptCertificateHandle);
                    foreach (EncryptedAssertion encAssertion in response.GetEncryptedAssertions())
                    {
                        Assertion assertion = encAssertion.Decrypt(encryptCert.PrivateKey, new EncryptionMethod(EncryptedXml.XmlEncRSAOAEPUrl));
                        assertions.Add(assertion);
                    }
                }

                /// The assertions obtained from the IP are a collection of 1 to n assertions. We will check each assertion and only return the ones that have not yet expired based on their
                /// NotBefore and NotOnOrAfter attributes. We are accounting for 3 minutes of skew time between the SP and the server producing the Assertion.
                List<String> userNames = new List<String>();
                // One assertion outside its validity window fails the whole response rather than
                // being skipped. The allowed clock skew is 3 minutes.
                foreach (Assertion assertion in assertions)
                {
                    /// Verify the subject confirmation period. We allow for some clock skew here.
                    if (!assertion.Conditions.IsWithinTimePeriod(new TimeSpan(0,3,0)))
                    {
                        throw new SamlException("Assertion expired!");
                    }

                    // Names are returned in assertion order and may repeat. A response with no
                    // assertions gives an empty list.
                    userNames.Add(assertion.Subject.NameId.NameIdentifier);
                }

                return userNames;
            }
            catch(Exception e)
            {
                // Logging sits inside try so that finally rethrows the caught exception even if
                // writing to the event log fails. The response XML is included only when parsing
                // succeeded.
                try
                {
                    if (response != null)
                    {
                        System.Diagnostics.EventLog.WriteEntry("Board", e.Message + "\n\r" + response.GetXml(), System.Diagnostics.EventLogEntryType.Error);
                    }
                    else
                    {
                        System.Diagnostics.EventLog.WriteEntry("Board", e.Message, System.Diagnostics.EventLogEntryType.Error);
                    }
                }
                finally
                {
                    throw e;
                }
            }
        }
    }
}
