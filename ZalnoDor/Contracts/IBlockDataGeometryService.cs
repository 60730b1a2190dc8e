/*
 * Declares the steps that turn a serialized block-data string into geometry: it is split into
 * records, and each record becomes a curve or point. Number lists are parsed from CSV and then
 * grouped into points. RecordToPoint is nullable, so a record may yield no point.
 */
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using ZalnoDor.Services;

namespace ZalnoDor.Contracts
{
    /// <summary>
    /// Interface for block data geometry processing operations.
    /// </summary>
    public interface IBlockDataGeometryService
    {
        List<BlockDataRecord> DeserializeBlockDataRecords(string data);
        string UnescapeBlockDataName(string name);
        double[] ParseBlockDataDoubles(string csv);
        Curve RecordToCurve(BlockDataRecord rec);
        Point3d? RecordToPoint(BlockDataRecord rec);
        List<Point3d> ParseBlockDataPoints(double[] coords);
        /// <summary>
        /// typeFilter is optional and defaults to null.
        /// </summary>
        Curve TryGetNamedCurve(List<BlockDataRecord> records, string name, bool preferPolyline, string typeFilter = null);
    }
}
