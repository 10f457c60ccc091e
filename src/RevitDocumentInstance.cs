/*
 * Pairs a Revit Document with a Guid; both fields start unset.
 */
using Autodesk.Revit.DB;
using System;

namespace RevitConverter
{
    class RevitDocumentInstance
    {
        public Guid guid;
        public Document document;
    }
}
