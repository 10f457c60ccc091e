/*
 * Like a light record, but with a property list that starts null because nothing here creates it.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace RevitConverter
{
    class RevitRPC
    {
        public string name;
        public string referringName;
        public AssetWrapper asset;
        public Autodesk.Revit.DB.Transform transform;
        public IList<Property> properties;
    }
}
