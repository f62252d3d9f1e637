/*
 * Turns JSON object text into canonical UTF-8 bytes for signing and verification. It parses the
 * text, can drop the top-level "signature" property, and rebuilds every nested object with its
 * keys in ordinal order. Array element order is kept, and the result is written without
 * indentation. Blank, unparsable or non-object input returns null, so callers can tell "no
 * canonical form" apart from an empty object.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GC.Services;

/// <summary>
/// 规范化 JSON：递归按 Ordinal 排序对象键、去空白输出，供签名与验签使用。
/// </summary>
public static class CanonicalJson
{
    private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>规范化文本；不是合法 JSON 对象时返回 null。excludeTopLevelSignature=true 时剔除顶层 signature。</summary>
    public static byte[] Normalize(string text, bool excludeTopLevelSignature)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        JsonNode node;
        try
        {
            node = JsonNode.Parse(text);
        }
        catch (JsonException)
        {
            return null;
        }

        if (node is not JsonObject obj)
        {
            return null;
        }

        if (excludeTopLevelSignature)
        {
            // Only the top-level key is removed, so a nested "signature" property stays part of
            // the canonical bytes.
            obj.Remove("signature");
        }

        JsonNode sorted = SortNode(obj);
        return Encoding.UTF8.GetBytes(sorted?.ToJsonString(Options) ?? "{}");
    }

    private static JsonNode SortNode(JsonNode node)
    {
        switch (node)
        {
            case JsonObject obj:
            {
                var sortedObj = new JsonObject();
                // Ordinal comparison sorts by UTF-16 code unit, independent of culture, so "B"
                // sorts before "a".
                foreach (KeyValuePair<string, JsonNode> kv in obj.OrderBy(p => p.Key, System.StringComparer.Ordinal))
                {
                    sortedObj[kv.Key] = SortNode(kv.Value);
                }
                return sortedObj;
            }
            case JsonArray arr:
            {
                var sortedArr = new JsonArray();
                foreach (JsonNode item in arr)
                {
                    // Arrays keep their original element order, and only their contents are
                    // normalized.
                    sortedArr.Add(SortNode(item));
                }
                return sortedArr;
            }
            default:
                // Leaf values are deep-cloned because a JsonNode can belong to only one parent,
                // and attaching the original to the new tree would throw.
                return node?.DeepClone();
        }
    }
}
