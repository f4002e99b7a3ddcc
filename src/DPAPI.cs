/*
 * Wraps Windows DPAPI so a string can be encrypted to bytes and back, with an entropy string as an
 * extra secret that must match on both sides. SAMLUtils base64-encodes the result for its tokens.
 */
using System.Text;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace BoardSAMLUtils
{
	public class DPAPI
	{
		/// <summary>
		/// Uses ZeroMemory from kernel32 to clear memory contents
		/// </summary>
		[DllImport("KERNEL32.DLL", EntryPoint="RtlZeroMemory")]
		public static extern bool ZeroMemory(ref string destination, int length);
		
		/// <summary>
		/// Encrypts the string
		/// </summary>
		public static byte[] Encrypt(string plainText, string entropy)
		{
			return Encrypt(plainText, entropy, true);
		}

		private static byte[] Encrypt(string plainText, string entropy, bool encryptToLocalMachine)
		{
			// The public overloads always pass true, so data is bound to the machine rather than a
			// user and decrypts only there.
			DataProtectionScope scope = encryptToLocalMachine ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;
			return ProtectedData.Protect(Encoding.Unicode.GetBytes(plainText), Encoding.Unicode.GetBytes(entropy), scope);
		}
		
		/// <summary>
		/// Decrypts the cipherText
		/// </summary>
		public static string Decrypt(byte[] cipherText, string entropy)
		{
			return Decrypt(cipherText, entropy, true);
		}
		private static string Decrypt(byte[] cipherText, string entropy, bool decryptFromLocalMachine)
		{
			DataProtectionScope scope = decryptFromLocalMachine ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;
			// Text and entropy are UTF-16 bytes, as in Encrypt, so the round trip restores the
			// original string.
			return Encoding.Unicode.GetString(ProtectedData.Unprotect(cipherText, Encoding.Unicode.GetBytes(entropy), scope));
		}
	}
}
