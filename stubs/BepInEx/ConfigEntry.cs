// Stand-in for the loader (BepInEx): config entries, their definition and description.
using System;
using System.Collections.Generic;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        // An auto-property: callers set its backing field by name.
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => ConfigValues.Serialize(BoxedValue, SettingType);

        // An unparsable text leaves the value as it is.
        public void SetSerializedValue(string value)
        {
            // BepInEx also logs a warning when the text does not parse; this stub stays silent.
            if (ConfigValues.TryParse(value, SettingType, out object v)) BoxedValue = v;
        }

        // Sets the value without events or saving; true when it changed.
        internal abstract bool Assign(object value);
        internal abstract void RaiseSettingChanged();

        internal void Write(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (string line in Description.Description.Split('\n')) sb.AppendLine("## " + line.TrimEnd('\r'));
            sb.AppendLine("# Setting type: " + SettingType.Name);
            sb.AppendLine("# Default value: " + ConfigValues.Serialize(DefaultValue, SettingType));
            // An enum entry without acceptable values gets no list of its names here, unlike
            // BepInEx, which writes them.
            if (Description.AcceptableValues != null) sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
            sb.AppendLine(Definition.Key + " = " + GetSerializedValue());
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, T value, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            _value = Clamp(value);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set { if (Assign(value)) ConfigFile.OnSettingChanged(this); }
        }

        public override object BoxedValue
        {
            get => _value;
            set => Value = (T)value;
        }

        internal override bool Assign(object value)
        {
            T v = Clamp((T)value);
            if (EqualityComparer<T>.Default.Equals(_value, v)) return false;
            _value = v;
            return true;
        }

        internal override void RaiseSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);

        private T Clamp(T value) => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }

    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Section and key are not checked here. BepInEx throws for null names, spaces at either
        /// end, and characters such as = or [.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }
}
