// Stands in for the maker's configuration library: one "[Name]" section and its key/value lines.
using System.Collections.Generic;

namespace Alsaren.IUS.Common.Configuration
{
    public class ConfigSection
    {
        public ConfigSection(string name)
        {
            Name = name;
            Items = new List<KeyValuePair<string, string>>();
        }

        public string Name { get; }

        public List<KeyValuePair<string, string>> Items { get; }
    }
}
