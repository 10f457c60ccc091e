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
                    polymeshList = combinedDataList.Where(CombinedData => CombinedData.Category == queryStr)
                                                    .Select(CombinedData =>
                                                    Util.TransformMesh(CombinedData.Polymesh, CombinedData.Transform, CombinedData.Transform.Determinant < 0 ? true : false)).ToList();
                    break;

                case Config.CombineOption.ByFamilyType:
                    polymeshList = combinedDataList.Where(CombinedData => CombinedData.FamilyType == queryStr)
                                                    .Select(CombinedData =>
                                                    Util.TransformMesh(CombinedData.Polymesh, CombinedData.Transform, CombinedData.Transform.Determinant < 0 ? true : false)).ToList();
                    break;
                case Config.CombineOption.ByMaterial:
                    polymeshList = combinedDataList.Where(CombinedData => CombinedData.Polymesh.MatId == queryStr)
                                                    .Select(CombinedData =>
                                                    Util.TransformMesh(CombinedData.Polymesh, CombinedData.Transform, CombinedData.Transform.Determinant < 0 ? true : false)).ToList();
                    break;
                case Config.CombineOption.ByCategoryMaterial:
                    polymeshList = combinedDataList.Where(CombinedData => CombinedData.Category + "_" + CombinedData.Polymesh.MatId == queryStr)
                                                    .Select(CombinedData =>
                                                    Util.TransformMesh(CombinedData.Polymesh, CombinedData.Transform, CombinedData.Transform.Determinant < 0 ? true : false)).ToList();
                    break;
                case Config.CombineOption.ByFamilyMaterial:
                    polymeshList = combinedDataList.Where(CombinedData => CombinedData.FamilyType + "_" + CombinedData.Polymesh.MatId == queryStr)
                                                    .Select(CombinedData =>
                                                    Util.TransformMesh(CombinedData.Polymesh, CombinedData.Transform, CombinedData.Transform.Determinant < 0 ? true : false)).ToList();
                    break;
                case Config.CombineOption.AsOneObject:
                    polymeshList = combinedDataList.Select(CombinedData =>
                                                    Util.TransformMesh(CombinedData.Polymesh, CombinedData.Transform, CombinedData.Transform.Determinant < 0 ? true : false)).ToList();
                    break;

            }

            return polymeshList;
        }

        public static IList<CombinedData> BuildCombineData(IEnumerable<RevitElement> todoElemList, IEnumerable<RevitMesh> todoMeshList)
        {
            if (todoElemList == null || todoMeshList == null) return null;
            IList<CombinedData> combinedDataList = new List<CombinedData>();

            foreach (RevitElement element in todoElemList)
            {
                foreach (RevitGeometry subGeometry in element.geometries)
                {
                    foreach (RevitMesh mesh in todoMeshList.Where(RevitMesh => RevitMesh.GeoId == subGeometry.id))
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
            switch (combineMode)
            {
                case Config.CombineOption.ByCategory:
                    combinedPlusInfo = combinedDataList.Where(CombinedData => CombinedData.Category == queryStr).First();
                    break;
                case Config.CombineOption.ByFamilyType:
                    combinedPlusInfo = combinedDataList.Where(CombinedData => CombinedData.FamilyType == queryStr).First();
                    break;
            }
            return combinedPlusInfo;
        }

        public static string ExtractCombinedObjectMetadata(CombinedData combineData)
        {
            StringBuilder properties = new StringBuilder();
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
