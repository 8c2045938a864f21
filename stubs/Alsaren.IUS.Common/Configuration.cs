// Stands in for Alsaren.IUS.Common.Configuration (not served by any registry): reads the "[Section]" / "Key = Value" text
// that the SDK's serializers write.
using System;
using System.Collections.Generic;

namespace Alsaren.IUS.Common.Configuration
{
    public class ConfigItem
    {
        public string Key { get; set; }

        public string Value { get; set; }
    }

    public class ConfigSection
    {
        public string Name { get; set; }

        public List<ConfigItem> Items { get; } = new List<ConfigItem>();
    }

    public class ConfigLoader
    {
        public List<ConfigSection> LoadConfig(string content)
        {
            var sections = new List<ConfigSection>();
            ConfigSection current = null;
            foreach (var raw in content.Split('\n'))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = new ConfigSection { Name = line.Substring(1, line.Length - 2).Trim() };
                    sections.Add(current);
                    continue;
                }
                var index = line.IndexOf('=');
                if (current != null && index > 0)
                {
                    current.Items.Add(new ConfigItem { Key = line.Substring(0, index).Trim(), Value = line.Substring(index + 1).Trim() });
                }
            }
            return sections;
        }
    }
}
