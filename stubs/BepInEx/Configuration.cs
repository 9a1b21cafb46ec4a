// Stand-in for BepInEx.Configuration: a plugin's .cfg file, read on start and rewritten whole on every Bind
// and every change, in BepInEx's plain text format. Only what the plugin calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

/// <summary>
/// Bound entries keep a typed value, clamped to their optional range, and render it as
/// invariant-culture text. The constructor reads key = value lines under [section] headers into a
/// lookup by section and key. Bind hands the stored text to each new entry, and a change to an
/// entry's value calls back into Save.
/// </summary>
public abstract class AcceptableValueBase
{
    public abstract object Clamp(object value);
    public abstract string ToDescriptionString();
}

public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
{
    /// <summary>
    /// The constructor does not check that minValue is below maxValue, unlike BepInEx, which throws
    /// ArgumentException when it is not.
    /// </summary>
    public AcceptableValueRange(T minValue, T maxValue) => (MinValue, MaxValue) = (minValue, maxValue);

    public T MinValue { get; }
    public T MaxValue { get; }

    public override object Clamp(object value)
    {
        var v = (T)value;
        return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
    }

    public override string ToDescriptionString() =>
        $"# Acceptable value range: From {ConfigFile.Write(MinValue)} to {ConfigFile.Write(MaxValue)}";
}

public sealed class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) =>
        (Description, AcceptableValues) = (description ?? "", acceptableValues);

    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
}

public abstract class ConfigEntryBase
{
    public string Section { get; protected init; }
    public string Key { get; protected init; }
    public ConfigDescription Description { get; protected init; }
    public abstract Type SettingType { get; }
    internal abstract string DefaultText { get; }
    internal abstract string ValueText { get; }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    readonly ConfigFile _file;
    readonly T _default;
    T _value;

    internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description, string stored)
    {
        (_file, Section, Key, Description) = (file, section, key, description ?? new ConfigDescription(""));
        _value = Clamp(_default = defaultValue);
        // A stored value that doesn't parse keeps the default.
        try { if (stored != null) _value = Clamp((T)ConfigFile.Read(typeof(T), stored)); }
        catch (Exception) { }
    }

    public T Value
    {
        get => _value;
        set
        {
            value = Clamp(value);
            if (EqualityComparer<T>.Default.Equals(_value, value)) return;
            _value = value;
            _file.Save();
        }
    }

    public override Type SettingType => typeof(T);
    internal override string DefaultText => ConfigFile.Write(_default);
    internal override string ValueText => ConfigFile.Write(_value);

    T Clamp(T value) => Description.AcceptableValues is { } range ? (T)range.Clamp(value) : value;
}

public sealed class ConfigFile
{
    readonly List<ConfigEntryBase> _entries = new();
    // Values read from disk, by (section, key).
    readonly Dictionary<(string, string), string> _stored = new();

    public ConfigFile(string configPath, bool saveOnInit)
    {
        ConfigFilePath = configPath;
        var section = "";
        foreach (var raw in File.Exists(configPath) ? File.ReadAllLines(configPath) : [])
        {
            var line = raw.Trim();
            var equals = line.IndexOf('=');
            if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1].Trim();
            else if (!line.StartsWith("#") && equals > 0) _stored[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
        }

        if (saveOnInit) Save();
    }

    public string ConfigFilePath { get; }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
    {
        if (_entries.FirstOrDefault(e => e.Section == section && e.Key == key) is { } found) return (ConfigEntry<T>)found;
        var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription, _stored.GetValueOrDefault((section, key)));
        _entries.Add(entry);
        Save();
        return entry;
    }

    /// <summary>
    /// Only bound entries are written, so a key read from disk that nothing has bound is lost on
    /// the next save, unlike BepInEx, which keeps such orphaned entries and writes them back.
    /// </summary>
    public void Save()
    {
        var text = new StringBuilder();
        foreach (var section in _entries.Select(e => e.Section).Distinct())
        {
            text.Append($"[{section}]\n\n");
            foreach (var e in _entries.Where(e => e.Section == section))
            {
                foreach (var line in e.Description.Description.Split('\n').Where(l => l.Trim().Length > 0))
                    text.Append($"## {line.TrimEnd()}\n");
                text.Append($"# Setting type: {e.SettingType.Name}\n# Default value: {e.DefaultText}\n");
                if (e.Description.AcceptableValues != null) text.Append(e.Description.AcceptableValues.ToDescriptionString() + "\n");
                else if (e.SettingType.IsEnum) text.Append($"# Acceptable values: {string.Join(", ", Enum.GetNames(e.SettingType))}\n");
                text.Append($"{e.Key} = {e.ValueText}\n\n");
            }
        }

        var folder = Path.GetDirectoryName(ConfigFilePath);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        File.WriteAllText(ConfigFilePath, text.ToString());
    }

    internal static string Write(object value) => value switch
    {
        bool b => b ? "true" : "false",
        IFormattable f and not Enum => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value?.ToString() ?? "",
    };

    internal static object Read(Type type, string text) =>
        type.IsEnum ? Enum.Parse(type, text, true)
        : type == typeof(bool) ? bool.Parse(text)
        : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
}
