// Stand-in for the BepInEx mod loader: ConfigDefinition (section + key) and ConfigDescription (text, acceptable values).
using System;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            if (string.IsNullOrWhiteSpace(section)) throw new ArgumentException("A setting needs a section.", nameof(section));
            if (string.IsNullOrWhiteSpace(key)) throw new ArgumentException("A setting needs a key.", nameof(key));
            // BepInEx also refuses tabs, backslashes, quotes and brackets in both names; this
            // check refuses fewer characters.
            if (key.Contains('=') || key.Contains('\n') || section.Contains(']') || section.Contains('\n'))
                throw new ArgumentException("Section and key can't hold '=', ']' or line breaks.");
            // Edge whitespace is trimmed here; BepInEx throws on it.
            Section = section.Trim();
            Key = key.Trim();
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) =>
            other is not null && string.Equals(Section, other.Section) && string.Equals(Key, other.Key);

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }
}
