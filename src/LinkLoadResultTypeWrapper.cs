namespace RevitConverter
{
    // Holds the values of Autodesk.Revit.DB.LinkLoadResultType, into which CompatibilityShims.LoadFromShim unboxes it
    public enum LinkLoadResultTypeWrapper
    {
        LinkLoaded,
        LinkNotFound,
        CannotLoad
    }
}
