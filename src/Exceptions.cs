/*
 * Two parameterless exception types, raised when a Revit file fails to open or yields no version.
 */
using System;

namespace RevitConverter
{
    public class InvalidRevitFileException : Exception
    {
        public InvalidRevitFileException()
        {
        }
    }
    public class RevitFileOpenFailedException : System.Exception
    {
        public RevitFileOpenFailedException()
        {
        }
    }
}
