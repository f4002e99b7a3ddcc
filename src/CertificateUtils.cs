/*
 * Turns settings values into X509Certificate2 objects for SAMLUtils, either by loading a
 * certificate file with its password or by rebuilding one from a native handle written as a
 * decimal string. HandleToString makes that string and CreateCertificateFromHandle reads it back.
 * SelectCertificateFromStore lets a user pick one certificate from a Windows store dialog.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Globalization;

namespace BoardSAMLUtils
{
    public static class CertificateUtils
    {
        //Private methods
        private static X509Certificate2 CreateCertificateFromHandle(String handle)
        {
            if (String.IsNullOrWhiteSpace(handle))
            {
                return null;
            }

            // The handle must be a decimal string such as HandleToString makes, e.g. "6699"
            // becomes pointer 0x1A2B; long.Parse throws on anything else.
            IntPtr pointer = new IntPtr(long.Parse(handle));
            return new X509Certificate2(pointer);
        }

        private static X509Certificate2 LoadCertificateFromFileSystem(String filename, String password)
        {
            try
            {
                // A missing file, wrong password or unreadable file all end as null, so callers
                // test for null instead of catching.
                return File.Exists(filename) ? new X509Certificate2(filename, password) : null;
            }
            catch
            {
                return null;
            }
        }

        // Public methods
        public static String HandleToString(this X509Certificate2 certificate)
        {
            // The invariant culture keeps group separators out of the number, so handle 0x1A2B
            // gives "6699".
            return certificate.Handle.ToInt64().ToString(CultureInfo.InvariantCulture);
        }

        public static X509Certificate2 CreateCertificate(String filename, String password, String handle)
        {
            // The path wins: the handle is used only when the path is blank, and if both are blank
            // the result is null.
            if (String.IsNullOrWhiteSpace(filename))
            {
                return CreateCertificateFromHandle(handle);
            }

            return LoadCertificateFromFileSystem(filename, password);
        }

        public static X509Certificate2 SelectCertificateFromStore(StoreName store, StoreLocation location, String windowTitle, String windowMessage)
        {
            X509Certificate2 cert = null;
            X509Store certStore = new X509Store(store, location);
            certStore.Open(OpenFlags.ReadOnly);
            X509Certificate2Collection selection = X509Certificate2UI.SelectFromCollection(certStore.Certificates, windowTitle, windowMessage, X509SelectionFlag.SingleSelection);

            // Cancelling the dialog leaves the selection empty and the result null;
            // SingleSelection returns at most one certificate.
            if (selection.Count > 0)
            {
                X509Certificate2Enumerator certEnum = selection.GetEnumerator();
                certEnum.MoveNext();
                cert = certEnum.Current;
            }

            certStore.Close();
            return cert;
        }
    }
}
