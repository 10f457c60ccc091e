/*
 * Holds the process-wide state of one conversion. This includes the folders and file names, the
 * pipe handle, the host process, the cancel flag and the import options that 3ds Max answers with.
 * Every member is static, so each part of the converter reads and writes the same values.
 */
using System;
using System.Diagnostics;
using Autodesk.Revit.DB;

namespace RevitConverter
{
    public static class Config
    {
        public enum CombineOption
        {
            None,
            ByCategory,
            ByFamilyType,
            ByMaterial,
            ByCategoryMaterial,
            ByFamilyMaterial,
            AsOneObject
        }

        public enum Message
        {
            Stage_ConnectRevit,
            Stage_ConvertRevit1,
            Stage_ConvertRevit2,
            Stage_Import,
            Stage_Done,
            Error_Unspecified,
            Error_RevitNotAvailable,
            Error_RCENotFound,
            Error_ViewNotFound
        }

        /// <summary>
        /// MaxBridge.GetUserImportOptions fills these fields by reflection, matching each
        /// "name=value" field of the answer to a public field of exactly that name. Renaming or
        /// retyping a field therefore changes which answers it takes.
        /// </summary>
        public class ImportOption
        {
            public int viewToUse;
            public int viewDetail;
            public int combineOption;
            public int importLight;
            public int importMaterial;
            /// <summary>
            /// Keeps its default when the answer does not name it. The same holds for detailLevel.
            /// </summary>
            public float unitScaleFator = 1.0f;
            public int importCamera;
            public int importSunAndSky;
            public int importFullScene;
            public int importRPC;
            public int importBIM;
            public int detailLevel = 8;
        }

        public static string ConverterFolder;
        public static string RevitFileName;
        public static string MaxProjectFolder;
        public static string MaxTempFolder;
        public static IntPtr CommChannel;
        public static Process HostProcess;
        /// <summary>
        /// MaxBridge sets this on its sender thread when 3ds Max answers "cancel", and other
        /// threads read it.
        /// </summary>
        public static volatile bool Cancelled;
        public static ImportOption RevitImportOption = new ImportOption();

        // Kept in a nested class: Mono loads the types of a class's static fields when the class
        // is first touched, which for Config happens before the RevitAPI assembly can be resolved
        public static ElementId ImportViewId
        {
            get { return RevitTypes.ImportViewId; }
            set { RevitTypes.ImportViewId = value; }
        }

        private static class RevitTypes
        {
            public static ElementId ImportViewId;
        }
    }
}
