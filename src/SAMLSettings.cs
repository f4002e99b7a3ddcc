/*
 * Holds every setting needed to build a SAML authentication request and check the identity
 * provider's response, as public fields that SAMLUtils reads directly. SerializeSAMLSettings and
 * DeserializeSAMLSettings save and load the whole object as XML through XmlSerializer, which
 * writes each public field and rebuilds objects through the parameterless constructor. The IdP,
 * signing and encryption certificate fields go to CertificateUtils.CreateCertificate, where a path
 * takes precedence over a handle.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace BoardSAMLUtils
{
    public class SAMLSettings
    {
        public String IDPLoginURL;
        /// <summary>
        /// Loaded with an empty password and handle, so a blank path leaves no IdP certificate and
        /// ProcessSAMLResponse throws.
        /// </summary>
        public String IDPCertificatePath;
        public String EntityID;
        public String Issuer;
        /// <summary>
        /// When true, CreateAuthenticationRequest needs a certificate from the three
        /// SignCertificate fields and throws a SamlException if none can be made.
        /// </summary>
        public bool SignRequest;
        public String SignCertificatePath;
        public String SignCertificatePassword;
        /// <summary>
        /// A decimal native handle as made by HandleToString; read only when SignCertificatePath is
        /// blank.
        /// </summary>
        public String SignCertificateHandle;
        public bool EncryptAssertions;
        public String EncryptCertificatePath;
        public String EncryptCertificatePassword;
        public String EncryptCertificateHandle;
        /// <summary>
        /// When true, encrypted assertions are decrypted with the private key of the certificate
        /// built from the three EncryptCertificate fields and added to the plain ones.
        /// </summary>
        public bool DecryptAssertions;
        /// <summary>
        /// Copied unchanged into the request's IssueInstant, so the caller must set it before each
        /// request.
        /// </summary>
        public DateTime IssueInstant;
        public String ProtocolBinding;
        public String Version;
        /// <summary>
        /// Copied into the request's ForceAuthn flag.
        /// </summary>
        public bool ForceAuthentication = false;
        public String AssertionConsumerServiceUrl;
        /// <summary>
        /// When true, the RSA-SHA256 signature description is registered with CryptoConfig before
        /// the request is built. Neither constructor sets it, so it stays false unless assigned or
        /// read from XML.
        /// </summary>
        public bool UseSHA256 = false;

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor; without it
        /// DeserializeSAMLSettings cannot create the object.
        /// </summary>
        public SAMLSettings()
        {}

        /// <summary>
        /// Sets every field except AssertionConsumerServiceUrl and UseSHA256; it is reachable only
        /// through the public constructor below.
        /// </summary>
        private SAMLSettings (String idpLoginURL, 
                                String idpCertificatePath,
                                String entityID,
                                String issuer,
                                bool signRequest,
                                String signCertificatePath,
                                String signCertificatePassword,
                                String signCertificateHandle,
                                bool encryptAssertions,
                                String encryptCertificatePath,
                                String encryptCertificatePassword,
                                String encryptCertificateHandle,
                                bool decryptAssertions,
                                DateTime issueInstant,
                                String protocolBinding,
                                String version,
                                bool forceAuthentication)
        {
            this.IDPLoginURL = idpLoginURL;
            this.IDPCertificatePath = idpCertificatePath;
            this.EntityID = entityID;
            this.Issuer = issuer;
            this.SignRequest = signRequest;
            this.SignCertificatePath = signCertificatePath;
            this.SignCertificatePassword = signCertificatePassword;
            this.SignCertificateHandle = signCertificateHandle;
            this.EncryptAssertions = encryptAssertions;
            this.EncryptCertificatePath = encryptCertificatePath;
            this.EncryptCertificatePassword = encryptCertificatePassword;
            this.EncryptCertificateHandle = encryptCertificateHandle;
            this.DecryptAssertions = decryptAssertions;
            this.IssueInstant = issueInstant;
            this.ProtocolBinding = protocolBinding;
            this.Version = version;
            this.ForceAuthentication = forceAuthentication;
        }

        public SAMLSettings(String idpLoginURL, 
                                String idpCertificatePath,
                                String entityID,
                                String issuer,
                                bool signRequest,
                                String signCertificatePath,
                                String signCertificatePassword,
                                String signCertificateHandle,
                                bool encryptAssertions,
                                String encryptCertificatePath,
                                String encryptCertificatePassword,
                                String encryptCertificateHandle,
                                bool decryptAssertions,
                                DateTime issueInstant,
                                String protocolBinding,
                                String version,
                                bool forceAuthentication,
                                String assertionConsumerServiceUrl)
            : this(idpLoginURL,
                    idpCertificatePath,
                    entityID,
                    issuer,
                    signRequest,
                    signCertificatePath,
                    signCertificatePassword,
                    signCertificateHandle,
                    encryptAssertions,
                    encryptCertificatePath,
                    encryptCertificatePassword,
                    encryptCertificateHandle,
                    decryptAssertions,
                    issueInstant,
                    protocolBinding,
                    version,
                    forceAuthentication)
        {
            // The one field the private constructor leaves unset.
            this.AssertionConsumerServiceUrl = assertionConsumerServiceUrl;
        }
    };

    public static class SAMLSettingsUtils
    {
        public static void SerializeSAMLSettings(this SAMLSettings settings, String filename)
        {
            // FileMode.Create overwrites an existing file of the same name.
            using (FileStream fs = new FileStream(filename, FileMode.Create))
            {
                // The serializer is built from the runtime type, so a null settings throws at
                // GetType before any XML is written.
                XmlSerializer serializer = new XmlSerializer(settings.GetType());
                serializer.Serialize(fs, settings);
            }
        }
        
        /// <summary>
        /// The settings argument is never read; it only lets the method be called as an extension,
        /// and a new object is returned. Fields missing from the XML keep their initializer values,
        /// e.g. UseSHA256 stays false.
        /// </summary>
        public static SAMLSettings DeserializeSAMLSettings(this SAMLSettings settings, String filename)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(SAMLSettings));
            using (StreamReader reader = new StreamReader(filename))
            {
                return (SAMLSettings)serializer.Deserialize(reader);
            }
        }
    }
}
