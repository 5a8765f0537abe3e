using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;

namespace PriroRel.Core.Profiles;

/// <summary>
/// Reads a Clash YAML document as JSON: one document with a mapping root, no anchors or aliases,
/// nesting at most 48 deep. Plain scalars become numbers, booleans and null as YAML's core schema
/// says; every other scalar stays a string.
/// </summary>
public static class SafeYaml
{
    private const int MaxDepth = 48;
    private static readonly Regex Integer = new("^[-+]?[0-9]+$");
    private static readonly Regex Float = new(@"^[-+]?(\.[0-9]+|[0-9]+(\.[0-9]*)?)([eE][-+]?[0-9]+)?$");

    public static JsonObject Parse(string text)
    {
        try
        {
            var parser = new Parser(new StringReader(text));
            Next(parser);
            if (parser.Current is not StreamStart) throw Invalid();
            Next(parser);
            if (parser.Current is not DocumentStart) throw new ArgumentException("YAML-профиль пустой.");
            Next(parser);
            var root = Read(parser, 1) as JsonObject ?? throw new ArgumentException("Корнем YAML-профиля должен быть словарь.");
            Next(parser);
            if (parser.Current is not DocumentEnd) throw Invalid();
            Next(parser);
            if (parser.Current is not StreamEnd) throw new ArgumentException("YAML-профиль должен содержать один документ.");
            return root;
        }
        catch (YamlException ex)
        {
            throw new ArgumentException($"Некорректный YAML (строка {ex.Start.Line}): {ex.Message}");
        }
    }

    /// <summary>
    /// Reads the node at the parser's current event, leaving the parser on its last event.
    /// </summary>
    private static JsonNode? Read(Parser parser, int depth)
    {
        if (depth > MaxDepth) throw new ArgumentException("YAML-профиль слишком глубоко вложен.");
        var current = parser.Current;
        if (current is AnchorAlias || current is NodeEvent { Anchor.IsEmpty: false })
            throw new ArgumentException("Якоря и ссылки YAML (&, *) в профиле запрещены.");
        switch (current)
        {
            case Scalar scalar:
                return Value(scalar);
            case SequenceStart:
                var array = new JsonArray();
                for (Next(parser); parser.Current is not SequenceEnd; Next(parser)) array.Add(Read(parser, depth + 1));
                return array;
            case MappingStart:
                var map = new JsonObject();
                for (Next(parser); parser.Current is not MappingEnd; Next(parser))
                {
                    var key = Read(parser, depth + 1);
                    if (key is JsonObject or JsonArray) throw new ArgumentException("Ключи YAML-профиля должны быть строками.");
                    var name = key?.ToString() ?? "null";
                    Next(parser);
                    var value = Read(parser, depth + 1);
                    if (!map.TryAdd(name, value)) throw new ArgumentException($"Повторный ключ YAML «{name}».");
                }
                return map;
            default:
                throw Invalid();
        }
    }

    private static JsonNode? Value(Scalar scalar)
    {
        var text = scalar.Value;
        if (scalar.Style != ScalarStyle.Plain || !scalar.Tag.IsEmpty) return JsonValue.Create(text);
        switch (text)
        {
            case "" or "~" or "null" or "Null" or "NULL":
                return null;
            case "true" or "True" or "TRUE":
                return JsonValue.Create(true);
            case "false" or "False" or "FALSE":
                return JsonValue.Create(false);
        }
        if (Integer.IsMatch(text) && long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var integer)) return JsonValue.Create(integer);
        if (text.StartsWith("0x") && long.TryParse(text[2..], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var hex)) return JsonValue.Create(hex);
        if (text.StartsWith("0o") && text.Length > 2 && text[2..].All(c => c is >= '0' and <= '7')) return JsonValue.Create(System.Convert.ToInt64(text[2..], 8));
        if (Float.IsMatch(text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) return JsonValue.Create(number);
        return JsonValue.Create(text);
    }

    private static void Next(Parser parser)
    {
        if (!parser.MoveNext()) throw Invalid();
    }

    private static ArgumentException Invalid() => new("Некорректный YAML-профиль.");
}
