/*
 * Stores a list of GeometryRecord values inside a Rhino block definition and reads them back.
 * Saving flattens the records into text: a count, then ';'-separated records of '~'-separated
 * fields. That text is UTF-8 encoded, Base64 encoded and prefixed with "BB64:". The result goes
 * into the "_bb_data" user string of a single point object at the origin, which becomes the
 * definition's geometry. Loading looks for that prefixed string on an instance's attributes or on
 * a definition's objects and reverses the steps. The Try methods report failures as BuilderResult
 * codes, and the wrappers turn those into a return value plus an error string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BlockBuilder
{
    /// <summary>
    /// Serializes and deserializes BlockBuilder geometry data to/from Rhino block instance objects.
    /// </summary>
    public static class BlockSerializer
    {
        /// <summary>
        /// Loaders test for this prefix with StartsWith before decoding, and DecodeRecords strips
        /// exactly its length before Base64 decoding.
        /// </summary>
        private const string DataMarker = "BB64:";
        /// <summary>
        /// The same key is read from instance attributes and from objects inside a definition.
        /// </summary>
        private const string UserStringKey = "_bb_data";

        /// <summary>
        /// Saves entries to a new or updated block definition.
        /// </summary>
        public static BuilderResult<int> TrySaveToBlock(RhinoDoc doc, string blockName, IList<BuilderEntry> entries)
        {
            if (doc == null) return BuilderResult<int>.Fail("No active Rhino document.", "BB_NO_DOC");
            if (string.IsNullOrWhiteSpace(blockName)) return BuilderResult<int>.Fail("Block name required.", "BB_INVALID_GEOM");
            // An empty list fails here, so a definition is never written with zero records.
            if (entries == null || entries.Count == 0) return BuilderResult<int>.Fail("No entries to save.", "BB_NO_SELECTION");

            try
            {
                var records = new List<GeometryRecord>();
                // An exception thrown by ToRecord is caught below and reported with code
                // BB_SERIAL_FAIL.
                foreach (var e in entries) records.Add(e.ToRecord());

                // Check if block already exists
                int existingIdx = FindBlockIndex(doc, blockName);

                // Create the block definition
                var marker = new Rhino.Geometry.Point(Rhino.Geometry.Point3d.Origin);
                // Base64 output holds only letters, digits, '+', '/' and '=', so the stored user
                // string carries none of the ';' or '~' separators of the inner text.
                string serialized = SerializeRecords(records);
                var bytes = Encoding.UTF8.GetBytes(serialized);
                string base64 = Convert.ToBase64String(bytes);
                string data = DataMarker + base64;

                // The marker object carries the encoded data in its user string; the loaders find
                // it by that user string alone.
                var attrs = new ObjectAttributes { Name = "." };
                attrs.SetUserString(UserStringKey, data);

                int idx;
                // When the definition exists, its index is kept on success. A false return from
                // ModifyGeometry becomes -1 and fails below.
                if (existingIdx >= 0)
                {
                    // Replace the existing definition's geometry in place so placed instances are kept
                    idx = doc.InstanceDefinitions.ModifyGeometry(existingIdx, new GeometryBase[] { marker }, new ObjectAttributes[] { attrs }) ? existingIdx : -1;
                }
                else
                {
                    // A new definition gets the block name, an empty description and the origin as
                    // its base point.
                    idx = doc.InstanceDefinitions.Add(blockName, "", Point3d.Origin, new GeometryBase[] { marker }, new ObjectAttributes[] { attrs });
                }

                // Both a negative index from Add and a failed ModifyGeometry end here.
                if (idx < 0)
                    return BuilderResult<int>.Fail("Failed to create block definition.", "BB_OP_FAIL");

                // The result value is the definition index, whether the definition was reused or
                // newly added.
                return BuilderResult<int>.Ok(idx);
            }
            catch (Exception ex)
            {
                // Exceptions are returned as a failure result rather than rethrown.
                return BuilderResult<int>.FromException(ex, "BB_SERIAL_FAIL");
            }
        }

        /// <summary>
        /// Loads entries from a selected block instance.
        /// </summary>
        public static BuilderResult<List<GeometryRecord>> TryLoadFromInstance(RhinoDoc doc, InstanceObject instance)
        {
            if (doc == null) return BuilderResult<List<GeometryRecord>>.Fail("No active Rhino document.", "BB_NO_DOC");
            if (instance == null) return BuilderResult<List<GeometryRecord>>.Fail("Select a block instance first.", "BB_NO_SELECTION");

            try
            {
                // Try to read from instance attributes first
                string data = instance.Attributes.GetUserString(UserStringKey);
                // Data on the instance's own attributes, such as text from
                // SerializeRecordsForAttach, takes precedence over data inside the definition.
                if (!string.IsNullOrEmpty(data) && data.StartsWith(DataMarker))
                {
                    // If prefixed instance data fails to decode, the method fails here and does
                    // not fall back to the definition's objects.
                    var records = DecodeRecords(data, out string error);
                    if (records != null) return BuilderResult<List<GeometryRecord>>.Ok(records);
                    return BuilderResult<List<GeometryRecord>>.Fail(error ?? "Invalid block data.", "BB_SERIAL_FAIL");
                }

                // Try to read from block definition objects
                var def = instance.InstanceDefinition;
                if (def == null) return BuilderResult<List<GeometryRecord>>.Fail("Block definition not found.", "BB_BLOCK_NOT_FOUND");

                // The first object whose data decodes is used. Objects with data that does not
                // decode are skipped and the search goes on.
                foreach (var obj in def.GetObjects())
                {
                    string objData = obj.Attributes.GetUserString(UserStringKey);
                    if (!string.IsNullOrEmpty(objData) && objData.StartsWith(DataMarker))
                    {
                        var records = DecodeRecords(objData, out string error);
                        if (records != null) return BuilderResult<List<GeometryRecord>>.Ok(records);
                    }
                }

                return BuilderResult<List<GeometryRecord>>.Fail("No BlockBuilder data found in block.", "BB_BLOCK_NOT_FOUND");
            }
            catch (Exception ex)
            {
                return BuilderResult<List<GeometryRecord>>.FromException(ex, "BB_SERIAL_FAIL");
            }
        }

        // Legacy wrappers
        public static bool SaveToBlock(RhinoDoc doc, string blockName, IList<BuilderEntry> entries, out string error)
        {
            var result = TrySaveToBlock(doc, blockName, entries);
            // The wrapper keeps only the message; the error code in the result is dropped.
            error = result.Success ? null : result.Error;
            return result.Success;
        }

        public static List<GeometryRecord> LoadFromInstance(RhinoDoc doc, InstanceObject instance, out string error)
        {
            var result = TryLoadFromInstance(doc, instance);
            error = result.Success ? null : result.Error;
            // A failed load returns null rather than an empty list.
            return result.Success ? result.Value : null;
        }

        /// <summary>
        /// Loads entries from a block definition directly (used by Pick flow).
        /// </summary>
        public static List<GeometryRecord> LoadFromDefinition(RhinoDoc doc, InstanceDefinition blockDef, out string error)
        {
            error = null;
            // This path returns null plus a message instead of a BuilderResult and has no try
            // block; decoding errors still arrive through DecodeRecords.
            if (doc == null || blockDef == null)
            {
                error = "Invalid document or block definition.";
                return null;
            }

            foreach (var obj in blockDef.GetObjects())
            {
                string data = obj.Attributes.GetUserString(UserStringKey);
                // The first prefixed object decides the outcome: if its data fails to decode, the
                // method returns null with that error without trying later objects.
                if (!string.IsNullOrEmpty(data) && data.StartsWith(DataMarker))
                    return DecodeRecords(data, out error);
            }
            error = "No BlockBuilder data found in block definition.";
            return null;
        }

        /// <summary>
        /// Serializes records to a data string for Attach.
        /// </summary>
        public static string SerializeRecordsForAttach(IList<GeometryRecord> records)
        {
            // Null or empty input yields an empty string, not a "BB64:" string with a zero count.
            if (records == null || records.Count == 0) return string.Empty;
            string serialized = SerializeRecords(records);
            string b64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(serialized));
            return DataMarker + b64;
        }

        // ---------- helpers ----------

        private static List<GeometryRecord> DecodeRecords(string data, out string error)
        {
            error = null;
            try
            {
                string b64 = data.Substring(DataMarker.Length);
                // Convert.FromBase64String throws on malformed Base64, and that exception is
                // caught below.
                var bytes = Convert.FromBase64String(b64);
                string serialized = Encoding.UTF8.GetString(bytes);
                // A non-null result can still be empty, because DeserializeRecords drops
                // unreadable parts instead of throwing.
                return DeserializeRecords(serialized);
            }
            catch (Exception ex)
            {
                // The exception message is folded into the error, and null signals failure to
                // every caller.
                error = $"Invalid block data: {ex.Message}";
                return null;
            }
        }

        /// <summary>
        /// Scans the definition table in order and returns the first non-deleted definition whose
        /// name matches exactly; == on strings is an ordinal, case-sensitive comparison.
        /// </summary>
        private static int FindBlockIndex(RhinoDoc doc, string name)
        {
            for (int i = 0; i < doc.InstanceDefinitions.Count; i++)
            {
                var def = doc.InstanceDefinitions[i];
                if (def != null && !def.IsDeleted && def.Name == name)
                    return i;
            }
            return -1;
        }

        private static string SerializeRecords(IList<GeometryRecord> records)
        {
            // For one record with Type "Line", Name "a", points 0,0,0,1,0,0 and every other field
            // empty, the output is "1;Line~a~~0,0,0,1,0,0" followed by fourteen more '~'
            // separators, eighteen fields in all.
            var sb = new StringBuilder();
            // Format: count;type~name~sourceName~points~params~parentType~parentPoints~parentParams [repeat for each]
            // Then: ~secondParentType~secondParentPoints~secondParentParams~secondParentName
            // Then: ~entryType
            // Then: ~thirdParentType~thirdParentPoints~thirdParentParams~thirdParentName
            // Then: ~operationChain
            sb.Append(records.Count);
            // Each record is preceded by ';', so splitting on ';' puts the count at index 0 and
            // the records at indices 1 through count.
            foreach (var r in records)
            {
                sb.Append(';');
                sb.Append(r.Type);
                sb.Append('~');
                // Names go through EscapeName so that ';' or '~' inside them cannot split the
                // record. The type fields are written without escaping.
                sb.Append(EscapeName(r.Name));
                sb.Append('~');
                sb.Append(EscapeName(r.SourceName));
                sb.Append('~');
                // JoinDoubles uses the round-trip "R" format with the invariant culture, so
                // decimals always use '.' and never clash with the ',' separator.
                sb.Append(JoinDoubles(r.Points));
                sb.Append('~');
                sb.Append(JoinDoubles(r.Params));
                sb.Append('~');
                sb.Append(r.ParentType ?? "");
                sb.Append('~');
                sb.Append(JoinDoubles(r.ParentPoints));
                sb.Append('~');
                sb.Append(JoinDoubles(r.ParentParams));
                // Second parent fields
                sb.Append('~');
                // Fields are appended in a fixed order. DeserializeRecords checks field counts, so
                // text with fewer trailing fields still loads.
                sb.Append(r.SecondParentType ?? "");
                sb.Append('~');
                sb.Append(JoinDoubles(r.SecondParentPoints));
                sb.Append('~');
                sb.Append(JoinDoubles(r.SecondParentParams));
                sb.Append('~');
                sb.Append(EscapeName(r.SecondParentName ?? ""));
                // Entry type field
                sb.Append('~');
                sb.Append(r.EntryType ?? "");
                // Third parent fields
                sb.Append('~');
                sb.Append(r.ThirdParentType ?? "");
                sb.Append('~');
                sb.Append(JoinDoubles(r.ThirdParentPoints));
                sb.Append('~');
                sb.Append(JoinDoubles(r.ThirdParentParams));
                sb.Append('~');
                sb.Append(EscapeName(r.ThirdParentName ?? ""));
                // Operation chain field
                sb.Append('~');
                // The chain text is written unescaped as the last field, and only fields[17] is
                // passed to GeometryChain.Deserialize, so the chain text must not contain '~' or
                // ';'.
                sb.Append(r.OperationChain?.Serialize() ?? "");
            }
            return sb.ToString();
        }

        private static List<GeometryRecord> DeserializeRecords(string data)
        {
            var records = new List<GeometryRecord>();
            // Null or empty text gives an empty list.
            if (string.IsNullOrEmpty(data)) return records;

            var parts = data.Split(';');
            if (parts.Length < 1) return records;

            int count;
            // A count that does not parse yields an empty list, even if records follow it.
            if (!int.TryParse(parts[0], out count)) return records;

            // The loop stops at whichever ends first, the count or the parts. For example,
            // "3;a~b~c~d~e" yields one record, and "1;..." followed by two records reads only the
            // first.
            for (int i = 1; i <= count && i < parts.Length; i++)
            {
                // A record with fewer than five fields is dropped without an error.
                var fields = parts[i].Split('~');
                // Minimum 5 fields; later fields are optional
                if (fields.Length >= 5)
                {
                    // Format: Type~Name~SourceName~Points~Params~ParentType~ParentPoints~ParentParams~SecondParentType~SecondParentPoints~SecondParentParams~SecondParentName~EntryType~ThirdParentType~ThirdParentPoints~ThirdParentParams~ThirdParentName~OperationChain
                    // Indices: 0=Type,1=Name,2=SourceName,3=Points,4=Params,5=ParentType,6=ParentPoints,7=ParentParams,
                    // 8=SecondParentType,9=SecondParentPoints,10=SecondParentParams,11=SecondParentName,12=EntryType,
                    // 13=ThirdParentType,14=ThirdParentPoints,15=ThirdParentParams,16=ThirdParentName,
                    // 17=OperationChain
                    var record = new GeometryRecord
                    {
                        Type = fields[0],
                        Name = UnescapeName(fields[1]),
                        SourceName = UnescapeName(fields[2]),
                        Points = ParseDoubles(fields[3]),
                        Params = ParseDoubles(fields[4])
                    };
                    // The thresholds 8, 12, 13, 17 and 18 match the ends of the field groups. A
                    // 13-field record gets the parent, second-parent and EntryType fields, and its
                    // third-parent fields keep their defaults.
                    if (fields.Length >= 8)
                    {
                        record.ParentType = fields[5];
                        record.ParentPoints = ParseDoubles(fields[6]);
                        record.ParentParams = ParseDoubles(fields[7]);
                    }
                    if (fields.Length >= 12)
                    {
                        record.SecondParentType = fields[8];
                        record.SecondParentPoints = ParseDoubles(fields[9]);
                        record.SecondParentParams = ParseDoubles(fields[10]);
                        record.SecondParentName = UnescapeName(fields[11]);
                    }
                    if (fields.Length >= 13)
                    {
                        record.EntryType = fields[12];
                    }
                    if (fields.Length >= 17)
                    {
                        record.ThirdParentType = fields[13];
                        record.ThirdParentPoints = ParseDoubles(fields[14]);
                        record.ThirdParentParams = ParseDoubles(fields[15]);
                        record.ThirdParentName = UnescapeName(fields[16]);
                    }
                    // Deserialize operation chain if present
                    if (fields.Length >= 18 && !string.IsNullOrEmpty(fields[17]))
                    {
                        // An empty chain field leaves OperationChain at its default.
                        record.OperationChain = GeometryChain.Deserialize(fields[17]);
                    }
                    records.Add(record);
                }
            }
            return records;
        }

        private static string EscapeName(string name)
        {
            if (name == null) return "";
            // A name that already contains the text "##SC##" or "##TL##" comes back with ';' or
            // '~' in its place after UnescapeName.
            return name.Replace(";", "##SC##").Replace("~", "##TL##");
        }

        private static string UnescapeName(string name)
        {
            // Null becomes an empty string, matching EscapeName, so a null name loads back as "".
            if (name == null) return "";
            return name.Replace("##SC##", ";").Replace("##TL##", "~");
        }

        private static double[] ParseDoubles(string csv)
        {
            // Blank text gives an empty array rather than null.
            if (string.IsNullOrWhiteSpace(csv)) return Array.Empty<double>();
            var tokens = csv.Split(',');
            var result = new List<double>();
            foreach (var t in tokens)
            {
                // Tokens that fail to parse are skipped, so "1,x,3" becomes [1, 3] and the values
                // after the bad token shift position.
                if (double.TryParse(t.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) result.Add(d);
            }
            return result.ToArray();
        }

        private static string JoinDoubles(IEnumerable<double> values)
        {
            if (values == null) return "";
            // The "R" format writes a value that parses back to the same double, and a null
            // sequence gives an empty field.
            return string.Join(",", values.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
        }
    }
}
