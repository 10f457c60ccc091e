using Autodesk.Revit.DB;
using RevitConverter.RhinoInterface.Rhino;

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
