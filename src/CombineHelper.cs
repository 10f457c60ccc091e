/*
 * Pairs each exported mesh with the category, family and transform of the element geometry it came
 * from, then picks and transforms the meshes that belong to one combined object. BuildCombineData
 * produces the CombinedData list, and GetTransformedMeshList filters it by the key the chosen
 * CombineOption implies and returns the transformed meshes. GetCombinedPlusInfo and
 * ExtractCombinedObjectMetadata supply the first matching record's category and family details as
 * metadata. The query string must be built the same way as the keys here, e.g. category and
 * material id joined by an underscore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RevitConverter
{
    internal class CombineHelper
    {
        public static IList<RevitMesh> GetTransformedMeshList(IList<CombinedData> combinedDataList, string queryStr, Config.CombineOption combineMode)
        {
            IList<RevitMesh> polymeshList = null;

            switch (combineMode)
            {
                case Config.CombineOption.ByCategory:
                    // Each selected mesh is transformed with its geometry's transform. The third
                    // argument is true when the determinant is negative, that is, when the
                    // transform includes a reflection.
                    polymeshList = combinedDataList.Where(d => d.Category == queryStr)
                                                    .Select(d =>
                                                    Util.TransformMesh(d.Polymesh, d.Transform, d.Transform.Determinant < 0)).ToList();
                    break;

                case Config.CombineOption.ByFamilyType:
                    polymeshList = combinedDataList.Where(d => d.FamilyType == queryStr)
                                                    .Select(d =>
                                                    Util.TransformMesh(d.Polymesh, d.Transform, d.Transform.Determinant < 0)).ToList();
                    break;
                case Config.CombineOption.ByMaterial:
                    polymeshList = combinedDataList.Where(d => d.Polymesh.MatId == queryStr)
                                                    .Select(d =>
                                                    Util.TransformMesh(d.Polymesh, d.Transform, d.Transform.Determinant < 0)).ToList();
                    break;
                case Config.CombineOption.ByCategoryMaterial:
                    // Compares category and material id joined by "_", so "Walls" and "7" match
                    // the query "Walls_7".
                    polymeshList = combinedDataList.Where(d => d.Category + "_" + d.Polymesh.MatId == queryStr)
                                                    .Select(d =>
                                                    Util.TransformMesh(d.Polymesh, d.Transform, d.Transform.Determinant < 0)).ToList();
                    break;
                case Config.CombineOption.ByFamilyMaterial:
                    polymeshList = combinedDataList.Where(d => d.FamilyType + "_" + d.Polymesh.MatId == queryStr)
                                                    .Select(d =>
                                                    Util.TransformMesh(d.Polymesh, d.Transform, d.Transform.Determinant < 0)).ToList();
                    break;
                case Config.CombineOption.AsOneObject:
                    // Ignores queryStr and takes every record.
                    polymeshList = combinedDataList.Select(d =>
                                                    Util.TransformMesh(d.Polymesh, d.Transform, d.Transform.Determinant < 0)).ToList();
                    break;

            }

            // Stays null for any mode without a case here.
            return polymeshList;
        }

        public static IList<CombinedData> BuildCombineData(IEnumerable<RevitElement> elements, IEnumerable<RevitMesh> meshes)
        {
            // Null inputs give null rather than an empty list, so callers must check for it.
            if (elements == null || meshes == null) return null;
            IList<CombinedData> combinedDataList = new List<CombinedData>();

            foreach (RevitElement element in elements)
            {
                foreach (RevitGeometry subGeometry in element.geometries)
                {
                    // All meshes are scanned for each geometry. A mesh matching several geometries
                    // yields one record per match, each carrying that geometry's transform.
                    foreach (RevitMesh mesh in meshes.Where(m => m.GeoId == subGeometry.id))
                    {
                        CombinedData combinedData = new CombinedData();
                        combinedData.Category = element.category;
                        combinedData.FamilyName = element.familyName;
                        combinedData.FamilyType = element.familyType;
                        combinedData.Polymesh = mesh;
                        combinedData.Transform = subGeometry.transform;

                        combinedDataList.Add(combinedData);
                    }
                }
            }
            return combinedDataList;
        }

        //Retrieve the first CombinedData object that matches with the criterion that user selected
        public static CombinedData GetCombinedPlusInfo(IList<CombinedData> combinedDataList, string queryStr, Config.CombineOption combineMode)
        {
            CombinedData combinedPlusInfo = null;
            // Only the category and family type modes are handled; any other mode returns null.
            // First throws InvalidOperationException when no record matches.
            switch (combineMode)
            {
                case Config.CombineOption.ByCategory:
                    combinedPlusInfo = combinedDataList.Where(d => d.Category == queryStr).First();
                    break;
                case Config.CombineOption.ByFamilyType:
                    combinedPlusInfo = combinedDataList.Where(d => d.FamilyType == queryStr).First();
                    break;
            }
            return combinedPlusInfo;
        }

        public static string ExtractCombinedObjectMetadata(CombinedData combineData)
        {
            StringBuilder properties = new StringBuilder();
            // A null record yields an empty string.
            if (combineData != null)
            {
                properties.Append(Util.FormatParameter("Category Name", combineData.Category));
                properties.Append(Util.FormatParameter("Family Name", combineData.FamilyName));
                properties.Append(Util.FormatParameter("Type Name", combineData.FamilyType));
            }
            return properties.ToString();
        }
    }
}
