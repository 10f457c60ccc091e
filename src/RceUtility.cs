/*
 * Picks and loads the Revit engine used to open a file of a given version. Resolve first looks up
 * the install folder in the registry for the default version (when the file version is "Unknown")
 * or for a supported version. If that yields no path or the resolver cannot be created, it asks
 * 3ds Max for an engine hive install instead. Versions are year strings compared as text, and
 * failures surface as the two nested exception types.
 */
using System;
using RevitAssemblyResolver;
using Microsoft.Win32;
using System.IO;
using System.Linq;

namespace RevitConverter
{
    public class RceUtility
    {
        /// <summary>
        /// Engine version used when the file version is "Unknown".
        /// </summary>
        public static readonly string DefaultRceVersion = "2024";

        /// <summary>
        /// Matched by exact string, so any value outside this list, including "Unknown", is
        /// unsupported.
        /// </summary>
        private static readonly string[] SupportedRceVersions = {"2017", "2018", "2019", "2020", "2021", "2022", "2023", "2024"};

        /// <summary>
        /// True when fileVersion sorts after resolvedRceVersion under a culture-aware,
        /// case-insensitive string comparison. For example, ("2025", "2024") gives true and
        /// ("2023", "2024") false. Four-digit years compare as numbers would, and a word such as
        /// "Unknown" sorts after digit strings.
        /// </summary>
        public static bool IsNewerThanRceVersion(
            string fileVersion, 
            string resolvedRceVersion)
        {
            // Update needed if the Revit file version is newer than the current supported RCE version
            return String.Compare(
                resolvedRceVersion,
                fileVersion,
                StringComparison.InvariantCultureIgnoreCase) < 0;
        }

        public static bool IsSupportedRceVersion(string version)
            => SupportedRceVersions.Contains(version);

        /// <summary>
        /// A known but unsupported version skips the registry and goes straight to the hive. A
        /// registry path that fails to load is logged before the hive is tried. "Unknown" with no
        /// usable registry engine throws RceNotInstalledException.
        /// </summary>
        public static Resolver Resolve(
            string revitFileVersion, 
            out string resolvedRceVersion)
        {
            resolvedRceVersion = null;
            Resolver returnedResolver = null;

            // Try to resolve RCE path from the registry
            string rcePath = null;
            if (revitFileVersion == "Unknown")
            {
                rcePath = GetRcePathFromRegistry(DefaultRceVersion);
                resolvedRceVersion = DefaultRceVersion;
            }
            else if (IsSupportedRceVersion(revitFileVersion))
            {
                rcePath = GetRcePathFromRegistry(revitFileVersion);
                resolvedRceVersion = revitFileVersion;
            }

            // Did we resolve it from the registry ?
            if (!string.IsNullOrEmpty(rcePath))
            {
                try
                {
                    returnedResolver = LoadRevitAssemblyResolver(rcePath);
                }
                catch (RceNotLoadedException)
                {
                    resolvedRceVersion = null;
                    Util.Log($"Could not resolve supported RCE for file version {revitFileVersion},"
                        + " checking Engine Hive...");
                }
            }

            // If we did not resolve RCE from the registry then try 
            // the Engine Hive installation known by 3dsMax
            if (returnedResolver == null)
            {
                if (revitFileVersion != "Unknown")
                {
                    if (!MaxBridge.Instance.GetRceHiveInstallation(
                        Config.RevitFileName, 
                        out string hivePath, 
                        out int hiveVersion))
                    {
                        // No matching RCE (Revit Engine) application was found.
                        throw new RceNotInstalledException();
                    }

                    // Loading from the hive is not caught here, so RceNotLoadedException reaches
                    // the caller.
                    var resolver = LoadRevitAssemblyResolver($@"{hivePath}\Rx");
                    // The hive reports a two-digit version, so 23 becomes "2023".
                    resolvedRceVersion = $"20{hiveVersion}";
                    return resolver;
                }
                else
                {
                    throw new RceNotInstalledException();
                }
            }

            return returnedResolver;
        }

        /// <summary>
        /// Any exception from the Resolver constructor is replaced by RceNotLoadedException.
        /// </summary>
        private static Resolver LoadRevitAssemblyResolver(string rcePath)
        {
            try
            {
                var resolver = new Resolver(rcePath);
                Util.Log($"Loaded RCE at {rcePath}");
                return resolver;
            }
            catch (Exception)
            {
                throw new RceNotLoadedException();
            }
        }

        /// <summary>
        /// The registry layout depends on the version. "2023" and later use the Autodesk, Inc. key,
        /// "2022" uses the Autodesk key, and "2021" and earlier read INSTALLDIR from the RX-06:0000
        /// subkey.
        /// </summary>
        public static string GetRcePathFromRegistry(string revitMajorVersion)
        {
            string registryKey;
            string registryValue;

            if (IsNewerThanRceVersion(revitMajorVersion, "2022"))
            {
                registryKey = $@"HKEY_LOCAL_MACHINE\Software\Autodesk, Inc.\RevitEngine\{revitMajorVersion}";
                registryValue = "InstallationLocation";
            }
            else if (IsNewerThanRceVersion(revitMajorVersion, "2021"))
            {
                registryKey = $@"HKEY_LOCAL_MACHINE\Software\Autodesk\RevitEngine\{revitMajorVersion}";
                registryValue = "InstallationLocation";
            }
            else
            {
                registryKey = $@"HKEY_LOCAL_MACHINE\Software\Autodesk\RevitEngine\{revitMajorVersion}\RX-06:0000";
                registryValue = "INSTALLDIR";
            }

            // Registry.GetValue yields null for a missing key, and the as-cast yields null for a
            // non-string value; both lead to a null result.
            string rcePath = Registry.GetValue(registryKey, registryValue, null) as string;

            if (string.IsNullOrEmpty(rcePath))
            {
                return null;
            }

            // Our registry entry points to the root of the RevitEngine installation
            // but the RCE proper is in the Rx folder under it.
            return Path.Combine(rcePath, "Rx");
        }

        /// <summary>
        /// No engine was found in the registry or among the 3ds Max hive installs.
        /// </summary>
        public class RceNotInstalledException : Exception
        {
            public RceNotInstalledException() : base()
            {
            }
        }

        /// <summary>
        /// An engine folder was found but loading its assembly resolver failed.
        /// </summary>
        public class RceNotLoadedException : Exception
        {
            public RceNotLoadedException() : base()
            {
            }
        }
    }
}
