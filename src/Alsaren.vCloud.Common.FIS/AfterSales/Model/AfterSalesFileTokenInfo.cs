/*
 * Parses a file token string of the form "<storage type>!U$<source>" into StorageType, Url and
 * TokenId. The string must split into exactly two parts. A storage name that does not parse falls
 * back to Local. An Azure source is kept whole as Url and TokenId is taken from the part after its
 * last underscore. Other storage types need a source made of exactly two slash-separated segments,
 * which become Url and TokenId. On malformed input the constructor logs a warning and leaves the
 * properties unset instead of throwing.
 */
using System;
using Alsaren.IUS.Common.Log;
using Alsaren.vCloud.Protocol.Infrastructures;

namespace Alsaren.vCloud.Common.FIS.AfterSales.Model
{
    public class AfterSalesFileTokenInfo
    {
        /// <summary>
        /// The separator is passed to Split as a string array, so the three characters must appear
        /// together to split.
        /// </summary>
        public static string[] TokenSplitor = new string[] { "!U$" };

        public StorageType StorageType { get; set; }

        public string TokenId { get; set; }

        public string Url { get; private set; }

        public AfterSalesFileTokenInfo(string fileTokenString)
        {
            string[] fileTokenArray = null;
            if (fileTokenString != null)
            {
                fileTokenArray = fileTokenString.Split(TokenSplitor, StringSplitOptions.None);
            }
            // A null input, a missing separator or more than one separator fails this check and
            // goes to the second warning.
            if (fileTokenArray != null && fileTokenArray.Length == 2)
            {
                try
                {
                    StorageType = (StorageType)Enum.Parse(typeof(StorageType), fileTokenArray[0]);
                }
                catch
                {
                    StorageType = StorageType.Local;
                }
                if (StorageType == StorageType.Azure)
                {
                    Url = fileTokenArray[1];
                    var normalizedName = string.Empty;

                    // For example, "a_b_c.png" splits into three parts; "c.png" then yields
                    // TokenId "c". With no underscore or no dot, TokenId stays null while Url is
                    // still set, and no warning is logged.
                    var nameArray = Url.Split(new char[] { '_' });
                    var nameArrayLen = nameArray.Length;

                    if (nameArrayLen > 1)
                    {
                        normalizedName = nameArray[nameArrayLen - 1];
                    }

                    var idArray = normalizedName.Split(new char[] { '.' });
                    if (idArray.Length > 1)
                    {
                        TokenId = idArray[0];

                        return;
                    }
                }
                else
                {
                    // For example, "host/id" gives Url "host" and TokenId "id". Empty entries are
                    // removed, so "/host//id/" gives the same result, while "a/b/c" logs a
                    // warning.
                    string[] tokenSourceArray = fileTokenArray[1].Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    if (tokenSourceArray.Length == 2)
                    {
                        Url = tokenSourceArray[0];
                        TokenId = tokenSourceArray[1];

                        return;
                    }
                    else
                    {
                        Logger.WriteLineWarn("Invalid file token string " + fileTokenString);
                    }
                }
            }
            else
            {
                Logger.WriteLineWarn("Invalid file token string em " + fileTokenString);
            }
        }
    }
}
