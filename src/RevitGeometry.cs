/*
 * One geometry piece: id and name strings plus its Revit placement transform.
 */
using Autodesk.Revit.DB;

namespace RevitConverter
{
    public class RevitGeometry
    {
        public string id;
        public string name;
        public Autodesk.Revit.DB.Transform transform;
    }
}
