// Stand-in for the Revit engine's product, application and document (Autodesk.Revit): opens a model from a .rvt file (see ModelText.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit
{
    public class Product : IDisposable
    {
        private ApplicationServices.Application _application;

        public static Product GetInstalledProduct() => new Product();

        // The engine answers only once a client has named itself and accepted the terms
        public ApplicationServices.Application Application => _application;

        public void Init(ClientApplicationId clientApplicationId, string clientData)
        {
            if (string.IsNullOrEmpty(clientData) || !clientData.StartsWith("I am"))
                throw new Exceptions.InvalidOperationException("The client did not accept the terms of UI-less use.");

            Console.Error.WriteLine($"RevitAPI: initialised for {clientApplicationId.Name} {clientApplicationId.Version}");
            _application = new ApplicationServices.Application();
        }

        public void Dispose()
        {
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        internal static IFailuresProcessor FailuresProcessor;

        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        public static void RegisterFailuresProcessor(IFailuresProcessor processor)
        {
            FailuresProcessor = processor;
        }

        public Document OpenDocumentFile(ModelPath modelPath, OpenOptions openOptions)
        {
            Document document = ModelText.Open(this, modelPath.Path);
            Console.Error.WriteLine($"RevitAPI: opened {document.Title} ({openOptions.DetachFromCentralOption})");
            return document;
        }

        internal void ReportProgress()
        {
            ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(ProgressStage.PositionChanged));
        }
    }
}

namespace Autodesk.Revit.DB
{
    public class ClientApplicationId
    {
        public ClientApplicationId(Guid id, string name, string vendor)
        {
            Name = name;
        }

        internal string Name { get; }
        internal string Version { get; private set; }

        public void SetClientApplicationVer(string version)
        {
            Version = version;
        }
    }

    public enum DetachFromCentralOption
    {
        DoNotDetach,
        DetachAndPreserveWorksets
    }

    public enum LinkLoadResultType
    {
        LinkLoaded,
        LinkNotFound,
        CannotLoad
    }

    public class OpenOptions
    {
        public DetachFromCentralOption DetachFromCentralOption { get; set; }
    }

    public class ModelPath
    {
        internal ModelPath(string path)
        {
            Path = path;
        }

        internal string Path { get; }
    }

    public class FilePath : ModelPath
    {
        public FilePath(string path) : base(path)
        {
        }
    }

    public static class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) => path.Path;
    }

    public class ExternalFileReference
    {
        private readonly ModelPath _path;

        internal ExternalFileReference(ModelPath path)
        {
            _path = path;
        }

        public ModelPath GetAbsolutePath() => _path;
    }

    public class WorksetConfiguration
    {
    }

    public class LinkLoadResult
    {
        internal LinkLoadResult(LinkLoadResultType result)
        {
            LoadResult = result;
        }

        public LinkLoadResultType LoadResult { get; }
    }

    public class Document
    {
        internal readonly List<Element> Elements = new List<Element>();
        internal readonly Dictionary<int, Visual.Asset> Assets = new Dictionary<int, Visual.Asset>();
        private readonly Dictionary<string, Category> _categories = new Dictionary<string, Category>();

        internal Document(ApplicationServices.Application application, string pathName)
        {
            Application = application;
            PathName = pathName;
        }

        internal ApplicationServices.Application Application { get; }
        internal string PathName { get; }
        internal ModelLine Location = new ModelLine("location", 0, new Dictionary<string, string>());

        public string Title => System.IO.Path.GetFileNameWithoutExtension(PathName);
        public ProjectLocation ActiveProjectLocation => new ProjectLocation(Location);

        // What the exporter walks: elements placed in the model
        internal IEnumerable<Element> ModelElements => Elements.Where(e => !(e is ElementType || e is View || e is Material || e is Phase || e is Architecture.Room));

        public Element GetElement(ElementId id) => Elements.FirstOrDefault(e => e.Id == id);

        internal Category GetCategory(string name)
        {
            if (name == null)
                return null;
            if (!_categories.TryGetValue(name, out Category category))
            {
                int id = Enum.TryParse("OST_" + name.Replace(" ", ""), out BuiltInCategory builtIn) ? (int)builtIn : -3000000 - _categories.Count;
                category = _categories[name] = new Category(id, name);
            }
            return category;
        }

        /// <summary>
        /// This stub returns true and keeps the document as it is, while Revit's Document.Close
        /// closes the document.
        /// </summary>
        public bool Close(bool saveModified) => true;
    }

    public enum FailureSeverity
    {
        Warning,
        Error
    }

    public enum FailureProcessingResult
    {
        Continue,
        ProceedWithCommit,
        ProceedWithRollback
    }

    public interface IFailuresProcessor
    {
        FailureProcessingResult ProcessFailures(FailuresAccessor failuresAccessor);
    }

    public class FailureMessageAccessor
    {
        private readonly ModelLine _line;

        internal FailureMessageAccessor(ModelLine line)
        {
            _line = line;
        }

        public FailureSeverity GetSeverity() => (FailureSeverity)Enum.Parse(typeof(FailureSeverity), _line.Get("severity") ?? "Warning");
        public string GetDescriptionText() => _line.Get("text");
        public bool HasResolutions() => _line.GetBool("resolvable");
    }

    // The failures still pending: deleting a warning or resolving an error takes it away
    public class FailuresAccessor
    {
        private readonly List<FailureMessageAccessor> _failures;

        internal FailuresAccessor(IEnumerable<FailureMessageAccessor> failures)
        {
            _failures = failures.ToList();
        }

        public IList<FailureMessageAccessor> GetFailureMessages() => _failures.ToList();

        public void DeleteWarning(FailureMessageAccessor failure)
        {
            if (failure.GetSeverity() != FailureSeverity.Warning)
                throw new Exceptions.InvalidOperationException("Only warnings can be deleted.");
            _failures.Remove(failure);
        }

        public void ResolveFailure(FailureMessageAccessor failure)
        {
            if (!failure.HasResolutions())
                throw new Exceptions.InvalidOperationException("This failure has no resolution.");
            _failures.Remove(failure);
        }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public enum ProgressStage
    {
        PositionChanged
    }

    public class ProgressChangedEventArgs : EventArgs
    {
        internal ProgressChangedEventArgs(ProgressStage stage)
        {
            Stage = stage;
        }

        public ProgressStage Stage { get; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class InvalidOperationException : Exception
    {
        public InvalidOperationException(string message) : base(message)
        {
        }
    }

    public class InternalException : Exception
    {
        public InternalException(string message) : base(message)
        {
        }
    }
}
