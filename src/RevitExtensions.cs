using Autodesk.Revit.DB;

namespace RevitConverter
{
    internal static class RevitExtensions
    {
        /// <summary>
        ///     Safe way to get the Category of an element. Returns null if not found or
        ///     if there is an error.
        /// </summary>
        public static Category GetCategorySafe(this Element element)
        {
            var c = element?.Category;
            // A category whose CategoryType throws is treated as missing, so this returns null.
            return !(c?.IsValid() ?? false) ? null : c;
        }

        /// <summary>
        ///     Gets the element category id, returns -1 if something goes wrong
        /// </summary>
        public static BuiltInCategory GetCategoryIdSafe(this Element element)
        {
            // The category is disposed once its id is read; a missing category or id gives
            // INVALID.
            using (var c = element?.GetCategorySafe())
                return c == null || c.Id == null ? BuiltInCategory.INVALID : (BuiltInCategory)c.Id.IntegerValue;
        }

        /// <summary>
        ///     Returns true if the category is valid
        /// </summary>
        public static bool IsValid(this Category category)
        {
            if (category == null)
                return false;
            // Reading CategoryType is only a probe: any exception marks the category invalid.
            try
            {
                var type = category.CategoryType;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        ///     Checks to see if this element is of a certain category
        /// </summary>
        public static bool IsOfCategory(this Element element, BuiltInCategory categoryId)
        {
            return element != null && element.GetCategoryIdSafe() == categoryId;
        }

        /// <summary>
        ///     Checks to see if this element is of a given category type
        /// </summary>
        public static bool IsOfCategoryType(this Element element, CategoryType categoryType)
        {
            // A null element gives a null category here, so the result is false and nothing
            // throws.
            var c = element.GetCategorySafe();
            return c?.CategoryType == categoryType;
        }
    }
}
