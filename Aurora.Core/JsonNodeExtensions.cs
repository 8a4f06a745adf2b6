/*
 * Reads typed values from a JsonObject by key. The scalar readers return a fallback instead of
 * throwing when the node is not an object, the key is missing or null, or the value has another
 * type.
 */
using System.Text.Json.Nodes;

namespace Aurora.Core;

/// <summary>
/// version.json / manifest.json 解析里高频出现的那几个操作，统一收口写法，
/// 省得到处 TryGetValue 套八层。
/// </summary>
public static class JsonNodeExtensions
{
    public static string Str(this JsonNode node, string key, string fallback = "")
        => node is JsonObject o && o[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : fallback;

    public static int Int(this JsonNode node, string key, int fallback = 0)
        => node is JsonObject o && o[key] is JsonValue v && v.TryGetValue<int>(out var n) ? n : fallback;

    public static long Long(this JsonNode node, string key, long fallback = 0)
        => node is JsonObject o && o[key] is JsonValue v && v.TryGetValue<long>(out var n) ? n : fallback;

    public static bool Bool(this JsonNode node, string key, bool fallback = false)
        => node is JsonObject o && o[key] is JsonValue v && v.TryGetValue<bool>(out var n) ? n : fallback;

    /// <summary>
    /// Obj and Arr take no fallback and return null when the key is missing or holds a different
    /// kind of node.
    /// </summary>
    public static JsonObject? Obj(this JsonNode node, string key)
        => node is JsonObject o ? o[key] as JsonObject : null;

    public static JsonArray? Arr(this JsonNode node, string key)
        => node is JsonObject o ? o[key] as JsonArray : null;
}

/// <summary>
/// 静态读法：接受可空节点，转给 JsonNodeExtensions 里对应的读取器。
/// </summary>
public static class JsonUtil
{
    public static JsonObject? ParseObject(string json) => JsonNode.Parse(json) as JsonObject;

    public static string GetStr(JsonNode? node, string key, string fallback = "")
        => node is null ? fallback : node.Str(key, fallback);

    public static int GetInt(JsonNode? node, string key, int fallback = 0)
        => node is null ? fallback : node.Int(key, fallback);

    public static long GetLong(JsonNode? node, string key, long fallback = 0)
        => node is null ? fallback : node.Long(key, fallback);

    public static JsonObject? GetObj(JsonNode? node, string key) => node?.Obj(key);

    public static JsonArray? GetArr(JsonNode? node, string key) => node?.Arr(key);
}
