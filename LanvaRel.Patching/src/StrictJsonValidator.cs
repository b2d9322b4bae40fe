/*
 * Reads UTF-8 JSON once and throws JsonException when an object repeats a property name, compared
 * case-sensitively; the reader also rejects comments, trailing commas and nesting deeper than 64.
 */
using System.Text.Json;

namespace LanvaRel.Patching;

public static class StrictJsonValidator
{
    public static void RejectDuplicateProperties(ReadOnlySpan<byte> utf8Json)
    {
        // Keeps one set of names for each open object, so {"a":1,"b":{"a":2}} passes but
        // {"a":1,"a":2} throws.
        Stack<HashSet<string>> objectStack = new();
        Utf8JsonReader reader = new(utf8Json, new JsonReaderOptions
        {
            CommentHandling = JsonCommentHandling.Disallow,
            AllowTrailingCommas = false,
            MaxDepth = 64
        });

        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.StartObject)
            {
                objectStack.Push(new HashSet<string>(StringComparer.Ordinal));
            }
            else if (reader.TokenType == JsonTokenType.EndObject)
            {
                // Popping at the end of each object discards its names, so a sibling object starts
                // with an empty set.
                objectStack.Pop();
            }
            else if (reader.TokenType == JsonTokenType.PropertyName)
            {
                string name = reader.GetString() ?? throw new JsonException("JSON property adı okunamadı.");
                if (objectStack.Count == 0 || !objectStack.Peek().Add(name))
                    throw new JsonException("JSON nesnesi yinelenen property içeriyor: " + name);
            }
        }
    }
}
