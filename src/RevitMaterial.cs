/*
 * Material data: name, Revit color, wrapped asset, and glossiness and transparency as floats.
 */
using Autodesk.Revit.DB;

namespace RevitConverter
{
    public class RevitMaterial
    {
        public string name;
        public Autodesk.Revit.DB.Color color;
        public AssetWrapper asset;
        public float glossiness;
        public float transparency;
    }
}
