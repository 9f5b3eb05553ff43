// Stand-in for BepInEx's config file: Bind reads what the user wrote under [section] key = value,
// falls back to the default when there is nothing or it can't be read, and writes the whole file
// back with every entry's description, type and default, as BepInEx does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public abstract class ConfigEntryBase
{
    internal string Section;
    internal string Key;
    internal string Description;
    internal object Default;

    public object DefaultValue => Default;

    public abstract object BoxedValue { get; set; }

    internal string Text => ConfigFile.Write(BoxedValue);
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private readonly ConfigFile file;
    private T value;

    internal ConfigEntry(ConfigFile file, T value)
    {
        this.file = file;
        this.value = value;
    }

    public T Value
    {
        get => value;
        set
        {
            this.value = value;
            file.Save();
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }
}

public sealed class ConfigFile
{
    private readonly BepInPlugin owner;
    private readonly Dictionary<(string Section, string Key), string> written = new();
    private readonly List<ConfigEntryBase> entries = new();

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
    {
        ConfigFilePath = configPath;
        owner = ownerMetadata;
        if (File.Exists(configPath))
        {
            Read(File.ReadAllLines(configPath));
        }
        if (saveOnInit)
        {
            Save();
        }
    }

    public string ConfigFilePath { get; }

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        var value = defaultValue;
        if (written.TryGetValue((section, key), out var text) && TryParse(text, out T parsed))
        {
            value = parsed;
        }
        var entry = new ConfigEntry<T>(this, value) { Section = section, Key = key, Description = description, Default = defaultValue };
        // Unlike BepInEx, which returns the entry already bound under this section and key, this
        // stub throws the earlier entry away and returns a new one.
        entries.RemoveAll(e => e.Section == section && e.Key == key);
        entries.Add(entry);
        Save();
        return entry;
    }

    private void Read(IEnumerable<string> lines)
    {
        var section = "";
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                section = line[1..^1].Trim();
            }
            else if (!line.StartsWith('#') && line.Contains('='))
            {
                var split = line.IndexOf('=');
                written[(section, line[..split].Trim())] = line[(split + 1)..].Trim();
            }
        }
    }

    internal void Save()
    {
        var text = new StringBuilder();
        if (owner != null)
        {
            text.AppendLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}");
            text.AppendLine($"## Plugin GUID: {owner.GUID}");
            text.AppendLine();
        }
        // Only bound entries are written, so keys read from the file but not yet bound are dropped
        // from disk here, whereas BepInEx writes such orphaned values back.
        foreach (var section in entries.GroupBy(e => e.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            text.AppendLine($"[{section.Key}]");
            text.AppendLine();
            foreach (var entry in section)
            {
                foreach (var line in entry.Description.Split('\n'))
                {
                    text.AppendLine($"## {line}");
                }
                var type = entry.Default.GetType();
                text.AppendLine($"# Setting type: {type.Name}");
                text.AppendLine($"# Default value: {Write(entry.Default)}");
                if (type.IsEnum)
                {
                    text.AppendLine($"# Acceptable values: {string.Join(", ", Enum.GetNames(type))}");
                }
                text.AppendLine($"{entry.Key} = {entry.Text}");
                text.AppendLine();
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
        File.WriteAllText(ConfigFilePath, text.ToString());
    }

    internal static string Write(object value) => value switch
    {
        bool b => b ? "true" : "false",
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value?.ToString() ?? "",
    };

    /// <summary>
    /// Only string, bool, int, float and enum settings are parsed here, and any other type keeps
    /// its default, whereas BepInEx converts many more types.
    /// </summary>
    private static bool TryParse<T>(string text, out T value)
    {
        var type = typeof(T);
        object parsed = null;
        if (type == typeof(string))
        {
            parsed = text;
        }
        else if (type == typeof(bool) && bool.TryParse(text, out var b))
        {
            parsed = b;
        }
        else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i))
        {
            parsed = i;
        }
        else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f))
        {
            parsed = f;
        }
        else if (type.IsEnum && Enum.TryParse(type, text, true, out var e) && Enum.IsDefined(type, e))
        {
            parsed = e;
        }
        value = parsed is T typed ? typed : default;
        return parsed is T;
    }
}
