// Serialization interfaces for BlockBuilder

using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace BlockBuilder.Contracts
{
	// IBlockBuilderSerializer
	public interface IBlockBuilderSerializer
	{
		/// <summary>
		/// Saves BuilderEntries to file
		/// Returns true on success
		/// </summary>
		bool SaveToFile(string filePath, IEnumerable<BuilderEntry> entries);

		/// <summary>
		/// Loads BuilderEntries from file
		/// Returns true on success
		/// </summary>
		bool LoadFromFile(string filePath, out IList<BuilderEntry> entries);
	}

	// IGeometryStorage
	public interface IGeometryStorage
	{
		/// <summary>
		/// Stores geometry data in BuilderEntry
		/// </summary>
		void StoreCurveGeometry(BuilderEntry entry, Guid objectId);

		/// <summary>
		/// Overload that takes the curve directly instead of a document object id.
		/// </summary>
		void StoreCurveGeometry(BuilderEntry entry, Rhino.Geometry.Curve curve);

		void StorePointGeometry(BuilderEntry entry, Rhino.Geometry.Point3d point);

		void StoreParentCurveData(BuilderEntry entry, BuilderEntry sourceEntry);

		/// <summary>
		/// GeometryReconstructor reads the mirror plane back from SecondParentPoints and needs at
		/// least nine values there. Mirrored curves also need SecondParentType "Plane".
		/// </summary>
		void StoreMirrorPlane(BuilderEntry entry, Rhino.Geometry.Plane plane, string planeName);

		/// <summary>
		/// Converts plane to double[9]
		/// </summary>
		double[] PlaneToPoints(Rhino.Geometry.Plane plane);

		/// <summary>
		/// Converts double[9] to Plane
		/// </summary>
		bool TryPointsToPlane(double[] points, out Rhino.Geometry.Plane plane);
	}
}
