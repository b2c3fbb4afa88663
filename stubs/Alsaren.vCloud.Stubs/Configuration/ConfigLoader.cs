// Stands in for the maker's configuration library: reads INI text ("[Section]" and "Key = Value" lines).
using System;
using System.Collections.Generic;

namespace Alsaren.IUS.Common.Configuration
{
    public class ConfigLoader
    {
        // Keys and values are trimmed and split on the first '=', so a value may hold '='. Blank
        // lines, lines starting with ';' or '#', and key lines before the first section are skipped.
        public List<ConfigSection> LoadConfig(string iniText)
        {
            var sections = new List<ConfigSection>();
            if (string.IsNullOrEmpty(iniText))
            {
                return sections;
            }

            ConfigSection current = null;
            foreach (var rawLine in iniText.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None))
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
                {
                    continue;
                }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = new ConfigSection(line.Substring(1, line.Length - 2).Trim());
                    sections.Add(current);
                    continue;
                }
                var separator = line.IndexOf('=');
                if (current == null || separator <= 0)
                {
                    continue;
                }
                var key = line.Substring(0, separator).Trim();
                var value = line.Substring(separator + 1).Trim();
                current.Items.Add(new KeyValuePair<string, string>(key, value));
            }
            return sections;
        }
    }
}
