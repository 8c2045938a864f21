// Stands in for Alsaren.IUS.Common.CommonParameters (not served by any registry): the host's data folder.
using System;
using System.IO;

namespace Alsaren.IUS.Common
{
    public static class CommonParameters
    {
        public static string DataFolder { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
    }
}
