/*
 * Describes a light by name, referring name, wrapped asset and placement transform.
 */
using Autodesk.Revit.DB;

namespace RevitConverter
{
    class RevitLight
    {
        public string name;
        public string referringName;
        public AssetWrapper asset;
        public Autodesk.Revit.DB.Transform transform;
    }
}
