/*
 * Holds one property as a pair of name and value strings, set through the constructor.
 */
using System;

namespace RevitConverter
{
    public class Property
    {
        public String name;
        public String value;

        public Property(String propName, String propValue)
        {
            name = propName;
            value = propValue;
        }
    }
}
