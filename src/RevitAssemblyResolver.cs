/*
 * Serves the Revit engine's assemblies from one folder while the object is alive. The constructor
 * checks that RevitAPI.dll is there and hooks AssemblyResolve. Each failed load is then looked up
 * there by its simple name, until Dispose unhooks the handler.
 */
using System;
using System.IO;
using System.Reflection;

namespace RevitAssemblyResolver
{
    /// <summary>
    /// Loads the Revit engine's assemblies from its folder for as long as it is not disposed.
    /// </summary>
    public class Resolver : IDisposable
    {
        private readonly string _rcePath;

        public Resolver(string rcePath)
        {
            // Backslashes become the platform's separator, so a Windows-style folder path also
            // works where the separator is '/'.
            _rcePath = rcePath.Replace('\\', Path.DirectorySeparatorChar);
            if (!File.Exists(Path.Combine(_rcePath, "RevitAPI.dll")))
            {
                throw new FileNotFoundException("No RevitAPI.dll in " + _rcePath);
            }
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            string assemblyFile = Path.Combine(_rcePath, new AssemblyName(args.Name).Name + ".dll");
            // Only the simple name is used, so the requested version and culture are ignored. Null
            // leaves the load failure to the runtime.
            return File.Exists(assemblyFile) ? Assembly.LoadFrom(assemblyFile) : null;
        }

        public void Dispose()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= OnAssemblyResolve;
        }
    }
}
