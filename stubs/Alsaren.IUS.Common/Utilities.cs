// Stands in for Alsaren.IUS.Common.Utilities (not served by any registry): the hash the SDK and the vStation box share.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Alsaren.IUS.Common.Utilities
{
    public static class HashEngine
    {
        /// <summary>MD5 of the string's bytes in the given encoding, as upper-case hex.</summary>
        public static string GetHashString(string input, Encoding encoding)
        {
            return Convert.ToHexString(MD5.HashData(encoding.GetBytes(input)));
        }
    }
}
