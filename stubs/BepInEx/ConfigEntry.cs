// Stand-in for the BepInEx mod loader: ConfigEntryBase / ConfigEntry<T> (a bound setting; setting Value clamps, saves, raises SettingChanged).
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("The acceptable values are of type " + Description.AcceptableValues.ValueType.Name + ", the setting is " + SettingType.Name);
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>The value as written in the .cfg file.</summary>
        public string GetSerializedValue() => ConfigValueText.ToText(BoxedValue, SettingType);

        /// <summary>Reads the value from its .cfg text; text that doesn't parse leaves the value unchanged.</summary>
        public void SetSerializedValue(string value)
        {
            object parsed;
            try { parsed = ConfigValueText.FromText(value, SettingType); }
            catch (Exception e)
            {
                Logging.Logger.Write($"[Warning:BepInEx] Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
                return;
            }
            BoxedValue = parsed;
        }

        protected T ClampValue<T>(T value) =>
            Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        /// <summary>The comment lines written above the setting.</summary>
        internal IEnumerable<string> DescriptionLines()
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (var line in Description.Description.Replace("\r", "").Split('\n'))
                    yield return "## " + line;
            yield return "# Setting type: " + SettingType.Name;
            yield return "# Default value: " + ConfigValueText.ToText(DefaultValue, SettingType);
            // Enum settings without acceptable values get no '# Acceptable values' line listing
            // their names, which BepInEx writes.
            if (Description.AcceptableValues != null) yield return Description.AcceptableValues.ToDescriptionString();
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = ClampValue(defaultValue);
        }

        /// <summary>Raised after Value changed.</summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get => _typedValue;
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_typedValue, value)) return;
                _typedValue = value;
                // This event fires before the file's and with EventArgs.Empty; BepInEx relays it
                // from the file's SettingChanged, after that event, with its
                // SettingChangedEventArgs.
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }

        public ConfigEntryBase ChangedSetting { get; }
    }
}
