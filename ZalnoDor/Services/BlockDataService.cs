/*
 * Looks up stored block data text and rewrites names inside it. Lookups scan objects, either from
 * a library .3dm file located through LibrarySettings or from an instance definition in the open
 * document. They return the first non-empty user string, trying BlockDataKey before
 * LegacyBlockDataKey on each object. Read errors at any step are swallowed and reported as null.
 * NormalizeBlockDataName renames text in a payload case-insensitively, decoding and re-encoding a
 * base64 payload so the stored form is preserved.
 */
using System;
using System.IO;
using System.Text;
using ZalnoDor.Contracts;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;

namespace ZalnoDor.Services
{
    public sealed class BlockDataService : IBlockDataService
    {
        public const string BlockDataKey = "GaltaRia_BlockData";
        /// <summary>
        /// Same text as BlockDataSerializer.BlockDataKey, so data written by the serializer's Apply
        /// methods is found here as the fallback.
        /// </summary>
        public const string LegacyBlockDataKey = "_bb_data";
        public const string BlockDataMarker = "BD:";

        public static IBlockDataService Instance { get; } = new BlockDataService();

        string IBlockDataService.TryGetBlockDataFromLibrary(string sizeToken) =>
            TryGetBlockDataFromLibrary(sizeToken);

        string IBlockDataService.TryGetBlockDataFromLibraryPath(string blockFilePath) =>
            TryGetBlockDataFromLibraryPath(blockFilePath);

        string IBlockDataService.TryGetBlockDataFromDefinition(InstanceDefinition definition) =>
            TryGetBlockDataFromDefinition(definition);

        string IBlockDataService.ExtractSizeToken(string name) => ExtractSizeToken(name);

        /// <summary>
        /// Returns null when settings are missing or unconfigured, the token is blank, or no path
        /// is produced for it; otherwise it defers to TryGetBlockDataFromLibraryPath.
        /// </summary>
        public static string TryGetBlockDataFromLibrary(string sizeToken)
        {
            var settings = LibrarySettings.Instance;
            if (settings == null || !settings.IsConfigured) return null;
            if (string.IsNullOrWhiteSpace(sizeToken)) return null;
            var filePath = settings.GetBlockFilePath(sizeToken, ".3dm");
            if (string.IsNullOrWhiteSpace(filePath)) return null;
            return TryGetBlockDataFromLibraryPath(filePath);
        }

        public static string TryGetBlockDataFromLibraryPath(string blockFilePath)
        {
            if (string.IsNullOrWhiteSpace(blockFilePath)) return null;
            if (!File.Exists(blockFilePath)) return null;

            File3dm file = null;
            // An unreadable file is treated the same as a missing one.
            try { file = File3dm.Read(blockFilePath); }
            catch { file = null; }
            if (file == null) return null;

            // Both keys are checked per object, so an earlier object holding only legacy data wins
            // over a later one holding the current key.
            foreach (var obj in file.Objects)
            {
                if (obj == null) continue;
                string data = null;
                try { data = obj.Attributes.GetUserString(BlockDataKey); }
                catch { data = null; }
                if (string.IsNullOrEmpty(data))
                {
                    try { data = obj.Attributes.GetUserString(LegacyBlockDataKey); }
                    catch { data = null; }
                }
                if (!string.IsNullOrEmpty(data)) return data;
            }
            return null;
        }

        /// <summary>
        /// Mirrors the library lookup against a definition already in the document, with the same
        /// key order and a null result on any failure.
        /// </summary>
        public static string TryGetBlockDataFromDefinition(InstanceDefinition definition)
        {
            if (definition == null) return null;
            RhinoObject[] objects = null;
            try { objects = definition.GetObjects(); }
            catch { objects = null; }
            if (objects == null || objects.Length == 0) return null;

            foreach (var obj in objects)
            {
                if (obj == null) continue;
                string data = null;
                try { data = obj.Attributes.GetUserString(BlockDataKey); }
                catch { data = null; }
                if (string.IsNullOrEmpty(data))
                {
                    try { data = obj.Attributes.GetUserString(LegacyBlockDataKey); }
                    catch { data = null; }
                }
                if (!string.IsNullOrEmpty(data)) return data;
            }
            return null;
        }

        /// <summary>
        /// Splits on underscore, hyphen and space and returns the first part containing an x in
        /// either case, e.g. 'Door_900x2100_L' gives '900x2100'. With no such part the whole name
        /// is returned, and null or empty input gives an empty string.
        /// </summary>
        public static string ExtractSizeToken(string name)
        {
            if (string.IsNullOrEmpty(name)) return string.Empty;
            var parts = name.Split(new[] { '_', '-', ' ' });
            foreach (var part in parts)
            {
                if (part.Contains("x") || part.Contains("X")) return part;
            }
            return name;
        }

        /// <summary>
        /// Blank input, or a blank from or to name, returns raw untouched. When nothing matches,
        /// raw is returned exactly as given, so an encoded payload keeps its original encoding.
        /// </summary>
        public static string NormalizeBlockDataName(string raw, string fromName, string toName)
        {
            if (string.IsNullOrWhiteSpace(raw)) return raw;
            if (string.IsNullOrWhiteSpace(fromName) || string.IsNullOrWhiteSpace(toName)) return raw;

            bool isBase64 = raw.StartsWith("BB64:", StringComparison.Ordinal);
            string decoded = raw;
            if (isBase64)
            {
                try
                {
                    var bytes = Convert.FromBase64String(raw.Substring("BB64:".Length));
                    decoded = Encoding.UTF8.GetString(bytes);
                }
                catch
                {
                    // A prefix followed by invalid base64 leaves the payload unchanged instead of
                    // failing.
                    return raw;
                }
            }

            var updated = ReplaceIgnoreCase(decoded, fromName, toName);
            if (string.Equals(decoded, updated, StringComparison.Ordinal)) return raw;
            if (!isBase64) return updated;

            try
            {
                var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(updated));
                return "BB64:" + encoded;
            }
            catch
            {
                return raw;
            }
        }

        /// <summary>
        /// Scans left to right and resumes after each match, so inserted replacement text is never
        /// searched again: replacing 'a' with 'aa' in 'Aa' gives 'aaaa' and then stops.
        /// </summary>
        private static string ReplaceIgnoreCase(string input, string search, string replacement)
        {
            if (string.IsNullOrEmpty(input) || string.IsNullOrEmpty(search)) return input;
            var sb = new StringBuilder();
            int start = 0;
            while (true)
            {
                int idx = input.IndexOf(search, start, StringComparison.OrdinalIgnoreCase);
                if (idx < 0)
                {
                    sb.Append(input.Substring(start));
                    break;
                }
                sb.Append(input.Substring(start, idx - start));
                sb.Append(replacement);
                start = idx + search.Length;
            }
            return sb.ToString();
        }
    }
}
