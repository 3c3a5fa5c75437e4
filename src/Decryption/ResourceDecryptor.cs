using System;
using System.Reflection;
using System.Security.Cryptography;

namespace Decryption
{
    /// <summary>
    /// DecryptString is a stand-in: the product's hidden strings are not decoded here, so every
    /// offset gives String.Empty (see the README for what follows from that). The other members
    /// are the helpers that the licensing code calls.
    /// </summary>
    internal static class ResourceDecryptor
    {
        internal static string DecryptString(int offset)
        {
            return String.Empty;
        }

        /// <summary>
        /// The MD5 digest of the bytes: 16 bytes, so callers may index up to 15.
        /// </summary>
        internal static byte[] ComputeMD5(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                return md5.ComputeHash(data);
            }
        }

        internal static string GetAssemblyLocation(Assembly assembly)
        {
            return assembly.Location;
        }
    }
}
