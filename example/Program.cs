/*
 * Command-line demonstration of the SAML helpers. It reads settings from the XML file given first,
 * then prints the authentication request's IdP URL and request text. Given a second file, it reads
 * that file as a SAML response and prints each returned user name with its encoded token.
 */
using System;
using System.IO;

namespace BoardSAMLUtils.Example
{
    public static class Program
    {
        // Example <settings.xml> [<response.xml>]
        public static int Main(String[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Example <settings.xml> [<response.xml>]");
                return 2;
            }

            SAMLSettings settings = new SAMLSettings().DeserializeSAMLSettings(args[0]);
            // Replaces the instant read from the file, so each run's request is stamped with the
            // current UTC time.
            settings.IssueInstant = DateTime.UtcNow;

            SAMLAuthenticationRequest request = SAMLUtils.CreateAuthenticationRequest(settings);
            Console.WriteLine("IDP_URL: " + request.IDP_URL);
            Console.WriteLine(request.SAMLRequest);

            if (args.Length > 1)
            {
                foreach (String userName in SAMLUtils.ProcessSAMLResponse(File.ReadAllText(args[1]), settings))
                {
                    Console.WriteLine(userName + " " + SAMLUtils.GetEncodedToken(userName));
                }
            }

            return 0;
        }
    }
}
