/*
 * Describes the JSON of a chat-generated chart setup: timeframes, an analysis interval, one
 * template or a list of them, and indicator settings for each template. Indicator classes carry
 * defaults that apply when a key is absent. Custom indicator inputs go through
 * FlexibleStringDictConverter, which flattens strings, numbers, booleans and null into strings and
 * rejects nested values.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AITradeController.Services;

/// <summary>对话生成的图表参数块 (chat-setup v2)</summary>
public class ChatSetupBlock
{
    [JsonPropertyName("timeframes")] public string? Timeframes { get; set; }
    [JsonPropertyName("analysisIntervalMinutes")] public int? AnalysisIntervalMinutes { get; set; }
    [JsonPropertyName("template")] public TemplateSpec? Template { get; set; }
    [JsonPropertyName("templates")] public List<TemplateSpec>? Templates { get; set; }
}

public class TemplateSpec
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("timeframe")] public string? Timeframe { get; set; }
    [JsonPropertyName("ma")] public List<MaSpec>? Ma { get; set; }
    [JsonPropertyName("bollinger")] public BollSpec? Bollinger { get; set; }
    [JsonPropertyName("rsi")] public RsiSpec? Rsi { get; set; }
    [JsonPropertyName("stochastic")] public StochSpec? Stochastic { get; set; }
    [JsonPropertyName("custom")] public List<CustomIndSpec>? Custom { get; set; }
}

public class CustomIndSpec
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("subwindow")] public bool Subwindow { get; set; }
    // inputs 值可是字符串、数字或布尔 → 统一成字符串字典
    [JsonPropertyName("inputs")]
    [JsonConverter(typeof(FlexibleStringDictConverter))]
    public Dictionary<string, string>? Inputs { get; set; }
}

public class FlexibleStringDictConverter : JsonConverter<Dictionary<string, string>>
{
    public override Dictionary<string, string> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartObject)
            throw new JsonException("inputs 必须是 JSON 对象");
        // The reader starts on the opening brace. Each loop turn reads a property name, then one
        // Read moves to its value.
        var d = new Dictionary<string, string>();
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject) return d;
            var key = reader.GetString() ?? "";
            // An object or array value reaches the default arm and throws, because the value is
            // never skipped. A repeated key keeps its last value.
            reader.Read();
            // Numbers use invariant formatting, so 0.5 becomes "0.5" on any locale; null becomes
            // "".
            d[key] = reader.TokenType switch
            {
                JsonTokenType.String => reader.GetString() ?? "",
                JsonTokenType.Number => reader.GetDecimal().ToString(System.Globalization.CultureInfo.InvariantCulture),
                JsonTokenType.True => "true",
                JsonTokenType.False => "false",
                JsonTokenType.Null => "",
                _ => throw new JsonException($"inputs.{key} 的值必须是字符串/数字/布尔")
            };
        }
        // Reached only when the input ends before the closing brace.
        throw new JsonException("inputs 对象没有正常结束");
    }

    public override void Write(Utf8JsonWriter writer, Dictionary<string, string> value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // Every value is written as a JSON string, so a number read in as "14" goes back out as
        // "14" and reads back the same.
        foreach (var kv in value) writer.WriteString(kv.Key, kv.Value);
        writer.WriteEndObject();
    }
}

public class MaSpec
{
    [JsonPropertyName("method")] public string? Method { get; set; }
    /// <summary>
    /// Defaults apply only when the key is absent; an explicit null on these int properties fails
    /// deserialization.
    /// </summary>
    [JsonPropertyName("period")] public int Period { get; set; } = 20;
    [JsonPropertyName("color")] public string? Color { get; set; }
    [JsonPropertyName("width")] public int Width { get; set; } = 2;
}

public class BollSpec
{
    [JsonPropertyName("period")] public int Period { get; set; } = 20;
    /// <summary>
    /// With no "deviation" key the bands use 2.0 alongside period 20.
    /// </summary>
    [JsonPropertyName("deviation")] public double Deviation { get; set; } = 2.0;
    [JsonPropertyName("color")] public string? Color { get; set; }
}

public class RsiSpec
{
    [JsonPropertyName("period")] public int Period { get; set; } = 14;
    [JsonPropertyName("color")] public string? Color { get; set; }
}

public class StochSpec
{
    /// <summary>
    /// K, D and Slowing default to 8, 3 and 3 when omitted.
    /// </summary>
    [JsonPropertyName("k")] public int K { get; set; } = 8;
    [JsonPropertyName("d")] public int D { get; set; } = 3;
    [JsonPropertyName("slowing")] public int Slowing { get; set; } = 3;
}
