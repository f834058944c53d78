// Stand-in for BepInEx's configuration: one .cfg file per plugin, whose saved values are read when a
// setting is bound, written back (as BepInEx writes it) whenever a setting changes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public class ConfigFile
{
    private readonly Dictionary<(string, string), ConfigEntryBase> entries = new Dictionary<(string, string), ConfigEntryBase>();
    // Values in the file by (section, key), read when it is opened.
    private readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();

    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = configPath;
        if (!File.Exists(configPath))
        {
            if (saveOnInit) Save();
            return;
        }
        string section = "";
        foreach (string line in File.ReadAllLines(configPath).Select(l => l.Trim()))
        {
            int eq = line.IndexOf('=');
            if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
            else if (!line.StartsWith("#") && eq > 0) saved[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
        }
    }

    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
    {
        if (entries.TryGetValue((section, key), out ConfigEntryBase found)) return (ConfigEntry<T>)found;
        var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
        entries[(section, key)] = entry;
        if (saved.TryGetValue((section, key), out string value)) entry.SetSerializedValue(value);
        if (SaveOnConfigSet) Save();
        return entry;
    }

    /// <summary>
    /// Only bound settings are written, so a key read from the file but never bound is dropped on
    /// save; BepInEx keeps such orphaned entries and writes them back.
    /// </summary>
    public void Save()
    {
        var b = new StringBuilder();
        foreach (var section in entries.Values.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            b.Append('[').Append(section.Key).Append("]\n\n");
            foreach (ConfigEntryBase e in section)
            {
                if (!string.IsNullOrEmpty(e.Description)) b.Append("## ").Append(e.Description).Append('\n');
                b.Append("# Setting type: ").Append(e.SettingType.Name).Append('\n');
                b.Append("# Default value: ").Append(ConfigEntryBase.Serialize(e.DefaultValue)).Append('\n');
                b.Append(e.Key).Append(" = ").Append(e.GetSerializedValue()).Append("\n\n");
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
        File.WriteAllText(ConfigFilePath, b.ToString());
    }
}

public abstract class ConfigEntryBase
{
    public ConfigFile ConfigFile { get; internal set; }
    internal string Section, Key, Description;

    public Type SettingType { get; protected set; }
    public object DefaultValue { get; protected set; }
    public abstract object BoxedValue { get; set; }

    public string GetSerializedValue() => Serialize(BoxedValue);

    // A value that doesn't parse keeps the default, as BepInEx does.
    public void SetSerializedValue(string value)
    {
        // Any exception is swallowed without a message here, whereas BepInEx logs a warning that
        // the value could not be parsed.
        try
        {
            BoxedValue = SettingType == typeof(string) ? value
                : SettingType.IsEnum ? Enum.Parse(SettingType, value, true)
                : Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);
        }
        catch (Exception) { }
    }

    internal static string Serialize(object value)
        => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T value;

    internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description)
    {
        ConfigFile = file;
        Section = section;
        Key = key;
        Description = description;
        SettingType = typeof(T);
        DefaultValue = value = defaultValue;
    }

    // Setting a new value saves the file at once (SaveOnConfigSet).
    public T Value
    {
        get => value;
        set
        {
            // No SettingChanged event is raised and no acceptable-value clamping is done here,
            // unlike BepInEx.
            if (Equals(this.value, value)) return;
            this.value = value;
            if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
        }
    }

    public override object BoxedValue { get => Value; set => Value = (T)value; }
}
