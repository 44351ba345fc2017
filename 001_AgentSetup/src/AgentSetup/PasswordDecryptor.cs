using System;
using System.Security.Cryptography;
using System.Text;

namespace AgentSetup
{
    /// <summary>
    /// The manager hands the password as Base64 text of the machine's DPAPI protection
    /// (DataProtectionScope.LocalMachine, no entropy) of its UTF-8 bytes.
    /// </summary>
    class PasswordDecryptor
    {
        /// <summary>
        /// Returns the password, or null when the text cannot be decrypted.
        /// </summary>
        internal static string Decrypt(string encrypted)
        {
            string password = null;
            try
            {
                byte[] protectedBytes = Convert.FromBase64String(encrypted);
                byte[] passwordBytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.LocalMachine);
                password = Encoding.UTF8.GetString(passwordBytes);
            }
            catch { }
            return password;
        }
    }
}
