// Stand-in for SteamKit2's KeyValue, which NuGet does not serve here: only the members that
// DravoTor.Core calls. The text is parsed by the served package ValveKeyValue.
using System.Globalization;
using ValveKeyValue;

namespace SteamKit2;

public sealed class KeyValue
{
    readonly List<KeyValue> children = new();

    KeyValue(string? name, string? value)
    {
        Name = name;
        Value = value;
    }

    public string? Name { get; }

    public string? Value { get; }

    /// <summary>
    /// Child lookup ignores letter case, as Steam's own files mix it; a missing key gives an empty
    /// KeyValue, never null, so lookups can be chained.
    /// </summary>
    public KeyValue this[string key] =>
        children.FirstOrDefault(child => string.Equals(child.Name, key, StringComparison.OrdinalIgnoreCase)) ?? new KeyValue(key, null);

    public ulong AsUnsignedLong() =>
        ulong.TryParse(Value, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : 0;

    /// <summary>
    /// Reads Valve's text KeyValues (the .acf format); null when the file cannot be read as such.
    /// </summary>
    public static KeyValue? LoadAsText(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            return From(KVSerializer.Create(KVSerializationFormat.KeyValues1Text).Deserialize(stream));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or KeyValueException or InvalidDataException)
        {
            return null;
        }
    }

    static KeyValue From(KVObject source)
    {
        if (source.Value.ValueType != KVValueType.Collection)
            return new KeyValue(source.Name, source.Value.ToString(CultureInfo.InvariantCulture));
        var node = new KeyValue(source.Name, null);
        foreach (var child in source.Children)
            node.children.Add(From(child));
        return node;
    }
}
