/*
 * Collects one element's id, name, category and family strings, its properties as name and value
 * pairs, its instance and type parameter sets, and its geometries.
 */
using System;
using System.Collections.Generic;

namespace RevitConverter
{
    public class RevitElement
    {
        /// <summary>
        /// Starts every collection empty so callers can add to them without null checks; the
        /// strings stay null.
        /// </summary>
        public RevitElement()
        {
            this.properties = new List<Property>();
            this.instanceProps = new Autodesk.Revit.DB.ParameterSet();
            this.typeProps = new Autodesk.Revit.DB.ParameterSet();
            this.geometries = new List<RevitGeometry>();
        }
        public string id;
        public string name;
        public string category;
        public string familyName;
        public String familyType;
        public IList<Property> properties;
        public Autodesk.Revit.DB.ParameterSet instanceProps;
        public Autodesk.Revit.DB.ParameterSet typeProps;
        public bool hasGeometry;
        public IList<RevitGeometry> geometries;
    }
}
