/*
 * Stands in for a parameter's data type so that equality checks work whether the loaded API uses
 * ParameterType or ForgeTypeId. Initialize is called from CompatibilityShims.Initialize after the
 * Definition members are resolved. It chooses the backing type, builds a Cast method for it, and
 * fills a name-to-value table from SpecTypeId properties or ParameterType enum members. Instances
 * come either from a Definition or from a name through Get, and they compare by their backing
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace RevitConverter
{
    //Wraps a parameter's data type, which is either an Autodesk.Revit.DB.ParameterType or an Autodesk.Revit.DB.ForgeTypeId depending on the API version
    public class ParameterTypeWrapper
    {
        /// <summary>
        /// Holds a value that has passed the cast to BackingType in either constructor.
        /// </summary>
        private object _parameterType;

        //Backing type is either ParameterType or ForgeTypeId
        private static Type BackingType = null;
        private static Type BackingType_ParameterType = null;
        private static Type BackingType_ForgeTypeId = null;

        /// <summary>
        /// Maps a type name to its backing value; filled by Initialize and read by Get.
        /// </summary>
        private static Dictionary<string, object> Types = new Dictionary<string, object>();

        //Used to convert object to BackingType
        private static MethodInfo CastToBackingTypeMethod = null;

        public static void Initialize()
        {
            BackingType_ParameterType = Type.GetType("Autodesk.Revit.DB.ParameterType, RevitAPI");
            BackingType_ForgeTypeId = Type.GetType("Autodesk.Revit.DB.ForgeTypeId, RevitAPI");

            // GetDataType alone selects ForgeTypeId. Whenever the ParameterType property exists,
            // the enum is used, even if GetDataType exists too.
            if (CompatibilityShims.DefinitionParameterTypeProperty == null && CompatibilityShims.DefinitionGetDataTypeMethod != null)
            {
                BackingType = BackingType_ForgeTypeId;
            }
            else if (CompatibilityShims.DefinitionParameterTypeProperty != null)
            {
                BackingType = BackingType_ParameterType;
            }
            
            CastToBackingTypeMethod = typeof(CompatibilityShims).GetMethod("Cast").MakeGenericMethod(new Type[] { BackingType });

            if (IsUsingPost2023API())
            {
                //ForgeTypeId
                var specTypeIdType = Type.GetType("Autodesk.Revit.DB.SpecTypeId, RevitAPI");

                var nestedSpecTypes = new List<Type>() { specTypeIdType };
                // Includes SpecTypeId's nested classes, so each of their static properties is also
                // registered under its own name; a name seen twice keeps the value read last.
                nestedSpecTypes.AddRange(specTypeIdType.GetNestedTypes());
                foreach (var specType in nestedSpecTypes)
                {
                    foreach (var propertyInfo in specType.GetProperties())
                    {
                        // These are static properties, so reflection ignores the object passed as
                        // the target.
                        Types[propertyInfo.Name] = propertyInfo.GetValue(specType);
                    }
                }
            }
            //ParameterType
            else if (!IsUsingPost2023API() && BackingType.IsEnum)
            {
                var names = BackingType.GetEnumNames();
                var values = BackingType.GetEnumValues() as int[];
                
                //Type.TypeName => BackingType.Value
                foreach (var type in names.Zip(values, Tuple.Create))
                {
                    // Stores enum-typed boxes rather than plain ints, so that they compare equal
                    // to values read from a Definition.
                    Types[type.Item1] = Enum.ToObject(BackingType, type.Item2);
                }
            }
            else
            {
                throw new TypeLoadException("`Autodesk.Revit.DB.ParameterType` and `Autodesk.Revit.DB.ForgeTypeId` failed to load as backing types in ParameterTypeWrapper");
            }
        }

        /// <summary>
        /// Throws unless Initialize has set a recognised backing type; true means ForgeTypeId.
        /// </summary>
        private static bool IsUsingPost2023API()
        {
            if (BackingType == null)
            {
                throw new NullReferenceException("No BackingType");
            }
            else if (BackingType == BackingType_ForgeTypeId)
            {
                return true;
            }
            else if (BackingType == BackingType_ParameterType)
            {
                return false;
            }
            else
            {
                throw new NotImplementedException($"Backing type `{BackingType}` not recognized");
            }
        }

        //Parses a definition directly
        public ParameterTypeWrapper(Autodesk.Revit.DB.Definition definition)
        {
            object actual;

            if (IsUsingPost2023API())
            {
                actual = CompatibilityShims.DefinitionGetDataTypeMethod.Invoke(definition, null);
            }
            else
            {
                actual = CompatibilityShims.DefinitionParameterTypeProperty.GetValue(definition);
            }
            
            // A value of any other type fails inside Cast and surfaces as a
            // TargetInvocationException wrapping an InvalidCastException.
            _parameterType = CastToBackingTypeMethod.Invoke(null, new object[] { actual });
        }

        private ParameterTypeWrapper(string parameterType)
        {
            // An unknown name throws KeyNotFoundException from the dictionary.
            _parameterType = CastToBackingTypeMethod.Invoke(null, new object[] { Types[parameterType] });
        }

        public static ParameterTypeWrapper Get(string parameterType)
        {
            return new ParameterTypeWrapper(parameterType);
        }

        public override bool Equals(object obj)
        {
            // Comparing with a non-wrapper asserts in debug builds and returns false.
            if (!(obj is ParameterTypeWrapper ptw))
            {
                System.Diagnostics.Debug.Assert(false, "Attempting to compare with an object that is not of type ParameterTypeWrapper");
                return false;
            }

            return _parameterType.Equals(ptw._parameterType);
        }

        public override int GetHashCode()
        {
            return _parameterType.GetHashCode();
        }

        public static bool operator ==(ParameterTypeWrapper wrapped1, ParameterTypeWrapper wrapped2)
        {
            // The static object.Equals handles nulls first: two nulls are equal and one null is
            // unequal, without calling the override.
            return Equals(wrapped1, wrapped2);
        }

        public static bool operator !=(ParameterTypeWrapper wrapped1, ParameterTypeWrapper wrapped2)
        {
            return !Equals(wrapped1, wrapped2);
        }
    }
}
