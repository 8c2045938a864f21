using System.Text;
using Alsaren.IUS.Common.Utilities;

namespace Alsaren.vCloud.Common.FIS.vStation
{
    /// <summary>
    /// Code from SstationVar 加密算法
    /// </summary>
    class Security
    {
        /// <summary>
        /// Salt representate a special string to strengthen the security capacity of algorithm.
        /// </summary>
        /// <param name="input">The input value of need to be security.</param>
        public static string Salt(string input)
        {
            // Changing either fixed literal changes every hash computed from salted input.
            return $"CYVEREL{input}vStation";
        }

        /// <summary>
        /// Hash string
        /// </summary>
        /// <param name="input">The input value of need to be security.</param>
        public static string Hash(string input)
        {
            // The input is hashed as UTF-16 bytes and the result lowercased; changing the encoding
            // or casing gives a different string for the same input.
            return HashEngine.GetHashString(input, Encoding.Unicode).ToLower();
        }
    }
}
