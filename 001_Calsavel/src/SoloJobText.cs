namespace Calsavel
{
    using System;
    using System.Collections.Generic;
    using System.Text.Json;
    using System.Text.Json.Nodes;

    /// <summary>
    /// Changes the app's own keys in a job.json while keeping the rest of the file's text as it is: an existing key's value is replaced in place, a new key is appended on a line of the file's own indent, and a removed key's line is cut out. Where that cannot be done safely, the file is written again whole.
    /// </summary>
    public static class SoloJobText
    {
        /// <summary>
        /// Returns false, without writing, when the root is not an object or nothing would change;
        /// JSON that does not parse throws.
        /// </summary>
        public static bool Set(string path, IReadOnlyList<(string Key, JsonNode Value)> set,
            IReadOnlyList<string> remove = null)
        {
            string text = System.IO.File.ReadAllText(path);
            var root = JsonNode.Parse(text) as JsonObject;
            if (root == null) return false;
            bool same = true;
            foreach (var (key, value) in set)
                if (!root.ContainsKey(key) || !JsonNode.DeepEquals(root[key], value)) same = false;
            foreach (string key in remove ?? System.Array.Empty<string>())
                if (root.ContainsKey(key)) same = false;
            if (same) return false;

            // The top-level keys' indent, from the first key's line
            var next = System.Text.RegularExpressions.Regex.Match(text, "\\{\\s*?\\n([ \\t]+)\"");
            // A one-line file has no such line; indent stays null, and the file is written again
            // whole.
            string indent = next.Success ? next.Groups[1].Value : null;
            string fixedText = text;
            bool ok = indent != null;

            // 1) keys the file has: the value's span, in place
            // 2) keys it does not: appended on a line of the file's own indent
            foreach (var (key, jsonValue) in set)
            {
                if (!ok) break;
                string valueJson = jsonValue == null ? "null" : jsonValue.ToJsonString();
                // Only a scalar value at the top-level indent matches; an object or array value
                // gives no hit and so a whole re-write.
                var span = new System.Text.RegularExpressions.Regex(
                    "(\\n" + System.Text.RegularExpressions.Regex.Escape(indent)
                    + System.Text.RegularExpressions.Regex.Escape(JsonSerializer.Serialize(key))
                    + ":[ ]?)(true|false|null|-?[0-9][0-9.eE+-]*|\"(?:[^\"\\\\]|\\\\.)*\")");
                var hits = span.Matches(fixedText);
                if (root.ContainsKey(key))
                {
                    // Zero or several hits would leave the span in doubt.
                    if (hits.Count != 1) { ok = false; break; }
                    fixedText = fixedText.Substring(0, hits[0].Groups[2].Index) + valueJson
                        + fixedText.Substring(hits[0].Groups[2].Index + hits[0].Groups[2].Length);
                }
                else
                {
                    // appended after the last top-level property, before the closing brace
                    int close = fixedText.LastIndexOf('}');
                    if (close < 0) { ok = false; break; }
                    // The comma is added only when a property comes before the new one.
                    string before = fixedText.Substring(0, close).TrimEnd();
                    fixedText = before + (before.EndsWith("{") ? "" : ",") + "\n"
                        + indent + JsonSerializer.Serialize(key) + ": " + valueJson + "\n"
                        + fixedText.Substring(close);
                }
            }

            // 3) keys to remove: their line, with its comma, when it matches exactly once
            foreach (string key in remove ?? System.Array.Empty<string>())
            {
                if (!ok) break;
                if (!root.ContainsKey(key)) continue;
                var outer = new System.Text.RegularExpressions.Regex(
                    ",?\\n" + System.Text.RegularExpressions.Regex.Escape(indent)
                    + System.Text.RegularExpressions.Regex.Escape(JsonSerializer.Serialize(key))
                    + ":[ ]?(true|false|null|-?[0-9][0-9.eE+-]*|\"(?:[^\"\\\\]|\\\\.)*\")");
                // The comma taken is the one before the key's line; whatever the cut leaves is
                // judged by the check below.
                if (outer.Matches(fixedText).Count != 1) { ok = false; break; }
                fixedText = outer.Replace(fixedText, "", 1);
            }

            // 4) verify that the result parses to what it must hold; otherwise write the whole file again
            if (ok)
            {
                try
                {
                    // A parse error here also sets ok to false, through the catch.
                    var after = JsonNode.Parse(fixedText) as JsonObject;
                    ok = after != null;
                    foreach (var (key, value) in set)
                        ok &= after.ContainsKey(key) && JsonNode.DeepEquals(after[key], value);
                    foreach (string key in remove ?? System.Array.Empty<string>())
                        ok &= !after.ContainsKey(key);
                    // Keys neither set nor removed must come through with their values unchanged.
                    foreach (var kv in root)
                        if (!set.Exists(k => k.Key == kv.Key))
                            if (!Contains(remove ?? System.Array.Empty<string>(), kv.Key))
                                ok &= after.ContainsKey(kv.Key) && JsonNode.DeepEquals(after[kv.Key], kv.Value);
                }
                catch { ok = false; }
            }
            if (!ok)
            {
                foreach (var (key, value) in set)
                    root[key] = value?.DeepClone();
                foreach (string key in remove ?? System.Array.Empty<string>()) root.Remove(key);
                // A whole re-write keeps the data but not the file's own layout.
                fixedText = root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
                Log.Write("job.json: the app's keys set by a whole re-write (the file's lines were not the server's form)");
            }

            System.IO.File.WriteAllText(path, fixedText);
            return true;
        }

        static bool Exists(this IReadOnlyList<(string Key, JsonNode Value)> l,
            Func<(string Key, JsonNode Value), bool> p)
        {
            foreach (var x in l) if (p(x)) return true;
            return false;
        }

        static bool Contains(this IReadOnlyList<string> l, string s)
        {
            foreach (var x in l) if (x == s) return true;
            return false;
        }
    }
}
