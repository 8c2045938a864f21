/*
 * Turns text into Base64 of its UTF-8 bytes, e.g. "abc" becomes "YWJj"; a null input throws from
 * GetBytes.
 */
using System;
using System.Text;

namespace Alsaren.vCloud.Common.FIS.Helper
{
    internal static class Base64CryptionHelper
    {
        /// <summary>
        /// 病患敏感信息加密：UTF-8字节的Base64
        /// </summary>
        public static string EncryptIndependent(string content)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(content));
        }
    }
}
