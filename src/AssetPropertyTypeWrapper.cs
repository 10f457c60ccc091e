namespace RevitConverter
{
    // Holds the values of Autodesk.Revit.DB.Visual.AssetPropertyType, into which AssetPropertyWrapper unboxes it
    public enum AssetPropertyTypeWrapper
    {
        Unknown,
        Boolean,
        Enumeration,
        Integer,
        Float,
        Double1,
        Double2,
        Double3,
        Double4,
        Double44,
        String,
        Time,
        Distance,
        Asset,
        Longlong,
        ULonglong,
        Float3
    }
}
