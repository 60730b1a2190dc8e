using System.Threading;
using Rhino;
using Rhino.DocObjects;
using ZalnoDor.Contracts;
using ZalnoDor.Core;

namespace ZalnoDor.Services
{
    /// <summary>
    /// Static wrapper for multi-block pickup operations, providing backward compatibility with existing code.
    /// </summary>
    public static class MultiBlockPicker
    {
        /// <summary>
        /// Gets the singleton instance of the multi-block picker service.
        /// </summary>
        public static IMultiBlockPicker Service => MultiBlockPickerImpl.Instance;

        /// <summary>
        /// Picks a pair of matching block instances interactively from the viewport.
        /// </summary>
        public static Result<BlockPair> PickBlockPair(RhinoDoc doc, string firstPrompt, string secondPrompt, CancellationToken cancellationToken = default)
        {
            var result = MultiBlockPickerImpl.Instance.PickBlockPair(doc, firstPrompt, secondPrompt, cancellationToken);
            // The failure is rebuilt because the result types differ; only the error text is
            // carried over.
            if (!result.Success)
                return Result<BlockPair>.Fail(result.Error);

            // The cast assumes the picker returns a concrete BlockPair. Any other IBlockPair
            // implementation would throw here.
            return Result<BlockPair>.Ok((BlockPair)result.Value);
        }

        /// <summary>
        /// Gets block pairs by pattern matching.
        /// </summary>
        public static Result<System.Collections.Generic.IReadOnlyList<BlockPair>> GetBlockPairsByPattern(RhinoDoc doc, string firstPattern, string secondPattern)
        {
            // Get instance definitions matching the patterns
            var firstDefs = BlockPickerImpl.Instance.GetDefinitionsByPattern(doc, firstPattern);
            if (!firstDefs.Success)
                return Result<System.Collections.Generic.IReadOnlyList<BlockPair>>.Fail(firstDefs.Error);

            var secondDefs = BlockPickerImpl.Instance.GetDefinitionsByPattern(doc, secondPattern);
            if (!secondDefs.Success)
                return Result<System.Collections.Generic.IReadOnlyList<BlockPair>>.Fail(secondDefs.Error);

            // Create pairs by matching size tokens
            var pairs = new System.Collections.Generic.List<BlockPair>();
            var firstList = firstDefs.Value;
            var secondList = secondDefs.Value;

            // Each first definition pairs with the first matching second definition only. A second
            // definition may be reused by several firsts, and firsts with no match are dropped.
            foreach (var def1 in firstList)
            {
                string size1 = ExtractSizeToken(def1.Name);
                foreach (var def2 in secondList)
                {
                    string size2 = ExtractSizeToken(def2.Name);
                    // The comparison ignores case, so "600x900" matches "600X900".
                    if (string.Equals(size1, size2, System.StringComparison.OrdinalIgnoreCase))
                    {
                        pairs.Add(new BlockPair(def1, def2, size1));
                        break;
                    }
                }
            }

            // If no exact size match found, just pair them in order
            if (pairs.Count == 0)
            {
                int minCount = System.Math.Min(firstList.Count, secondList.Count);
                for (int i = 0; i < minCount; i++)
                {
                    string sizeToken = ExtractSizeToken(firstList[i].Name);
                    pairs.Add(new BlockPair(firstList[i], secondList[i], sizeToken));
                }
            }

            // This is reached only when one of the lists is empty.
            if (pairs.Count == 0)
                return Result<System.Collections.Generic.IReadOnlyList<BlockPair>>.Fail("Could not create block pairs");

            return Result<System.Collections.Generic.IReadOnlyList<BlockPair>>.Ok(pairs);
        }

        /// <summary>
        /// Extracts size token from a name (simple version for internal use).
        /// </summary>
        private static string ExtractSizeToken(string name)
        {
            if (string.IsNullOrEmpty(name))
                return string.Empty;

            // Simple extraction - look for dimension-like patterns
            var parts = name.Split('_', '-', ' ');
            foreach (var part in parts)
            {
                if (part.Contains("x") || part.Contains("X"))
                    return part;
            }

            // Names with no such part match only by their whole name.
            return name;
        }
    }
}
