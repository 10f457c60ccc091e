/*
 * Bundles a mesh with its placement transform and its category, family and type labels.
 */
using Autodesk.Revit.DB;

namespace RevitConverter
{
    public class CombinedData
    {
        public RevitMesh Polymesh;
        public Transform Transform;
        public string Category;
        public string FamilyName;
        public string FamilyType;
    }
}
