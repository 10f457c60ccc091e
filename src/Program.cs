/*
 * Runs an import of a Revit file into 3ds Max from a separate process, talking to 3ds Max through
 * the MaxBridge channel. Main hands the arguments to Run, which stores the paths in Config, opens
 * the connection, starts the request queue and a watchdog thread, resolves which Revit engine to
 * load, and asks 3ds Max whether to proceed. ProcessRevitFile then starts the engine, opens the
 * document, lets the user pick a 3D view and options, and adjusts that view. It exports the view
 * with CustomExporter and MaxExportContext, first in an optional name-collecting pass and then for
 * real, followed by BIM data and daylight. Config and the MaxBridge singleton carry state between
 * these steps.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.IO;
using System.Linq;

using Autodesk.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using ApplicationServices = Autodesk.Revit.ApplicationServices;

namespace RevitConverter
{
    class Program
    {
        /// <summary>
        /// Set by Run's finally block or by the watchdog itself. It ends the ThreadProc loop.
        /// </summary>
        static private bool shouldStop = false;

        /// <summary>
        /// Watchdog loop that checks the host process and the cancel flag repeatedly, with no pause
        /// between checks. When 3ds Max has exited or the import was cancelled, it kills this
        /// converter process with exit code 1, so any export still in progress stops at once.
        /// </summary>
        public static void ThreadProc()
        {
            while (!shouldStop)
            {
                // If cancelled or 3dsMax is gone, stop this code
                if (Config.HostProcess.HasExited || Config.Cancelled)
                {
                    // Marks the loop as finished before the current process is terminated.
                    shouldStop = true;
                    Util.TerminateProcess(System.Diagnostics.Process.GetCurrentProcess().Handle, 1);
                }
            }
        }

        [STAThread]
        static int Main(string[] args)
        {
            // Environment.Exit ends the process with Run's status. It does so even if the watchdog
            // thread, which is a foreground thread by default, has not yet left its loop.
            int status = Run(args);
            Environment.Exit(status);

            return status; // Keep consistent with Environment.Exit
        }

        static int Run(string[] args)
        {
            // Stores the folder holding the converter executable, taken from the running process's
            // main module.
            Config.ConverterFolder = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

            // Expected arguments are channel name, Revit file path, 3ds Max project folder and
            // temp folder, in that order. Any extra arguments are ignored.
            if (args.Length < 4)
            {
                Util.Log("Invalid application arguments, abort...");
                return -1;
            }

            Config.RevitFileName = args[1];
            Config.MaxProjectFolder = args[2];
            Config.MaxTempFolder = args[3];
            string commChannelName = args[0];
            // The channel name must contain an underscore. The text before the first underscore is
            // the 3ds Max process id; for example, "4312_abc" yields 4312.
            var splittedChannelName = commChannelName.Split('_');
            if (splittedChannelName.Length < 2)
            {
                Util.Log("Invalid communication channel name, abort...");
                return -1;
            }

            uint plugInProcessId = 0;
            try
            {
                // uint.Parse throws on non-numeric or negative text, which is turned into an early
                // -1 return.
                plugInProcessId = uint.Parse(splittedChannelName[0]);
            }
            catch (Exception)
            {
                Util.Log("Invalid communication channel name syntax, abort...");
                return -1;
            }

            // open communication with 3dsMax
            MaxBridge maxBridge = MaxBridge.Instance;
            // OpenConnection signals failure with IntPtr.Zero. Nothing else in Run goes ahead
            // without a channel.
            Config.CommChannel = maxBridge.OpenConnection(commChannelName, plugInProcessId);
            if (Config.CommChannel == IntPtr.Zero)
            {
                Util.Log("Failed to open communication channel, abort...");
                return -1;
            }

            // Start the queue that handles requests sent to 3ds Max
            maxBridge.StartQueue();

            // get host process
            Config.HostProcess = Process.GetProcessById(Convert.ToInt32(plugInProcessId));
            if (Config.HostProcess == null)
            {
                return -1;
            }

            // start the thread checking the host process
            Thread thread = new System.Threading.Thread(ThreadProc);
            // The watchdog starts only after the channel and queue exist. From here on, a vanished
            // 3ds Max or a cancel kills the process.
            thread.Start();

            // Every path out of this try, including the early -1 returns, runs the finally block.
            // That block closes the channel and releases the watchdog loop.
            try
            {
                // Resolve RCE and Revit versions
                var fileVersion = RevitFileUtility.GetRevitFileVersion(Config.RevitFileName);
                // The file version is a string such as a four-digit year, or "Unknown" when it
                // cannot be read. All later version checks compare strings.
                Util.Log($"File version: {fileVersion}");

                // Try to resolve and set the version of RCE to use
                using (var asmResolver = RceUtility.Resolve(fileVersion, out var resolvedRceVersion))
                {
                    // An upgrade is needed when the file is not newer than the resolved RCE
                    // and its version does not match the resolved RCE version
                    bool upgradeNeeded = !RceUtility.IsNewerThanRceVersion(fileVersion, resolvedRceVersion)
                        && (string.IsNullOrEmpty(fileVersion) || !fileVersion.Contains(resolvedRceVersion));
                    // Worked example for upgradeNeeded: file "2021" with resolved "2023" is not
                    // newer, and "2021" does not contain "2023", so an upgrade is needed.
                    // IsSupportedRceVersion matches exact list entries only, so "Unknown" counts
                    // as unsupported.
                    bool supportedRevitFileVersion = RceUtility.IsSupportedRceVersion(fileVersion);
                    // True when no upgrade is needed but the engine differs from the default. For
                    // example, file "2021" resolved to "2021" gives true, while "2024" resolved to
                    // "2024" gives false.
                    bool hasMuchRceVersionDelta = !upgradeNeeded && resolvedRceVersion != RceUtility.DefaultRceVersion;
                    
                    // Get pre-import info
                    string fileName = Path.GetFileName(Config.RevitFileName);
                    // A false answer from 3ds Max ends the import with -1 before the engine is
                    // initialised or the file is opened.
                    if (!maxBridge.GetPreImportInfo(upgradeNeeded, supportedRevitFileVersion, fileName, fileVersion, hasMuchRceVersionDelta))
                    {
                        return -1;
                    }
                    
                    // open Revit file
                    CompatibilityShims.Initialize();
                    // Called inside the using block so the assembly resolver stays alive for the
                    // whole file processing. It is disposed only after ProcessRevitFile returns.
                    return ProcessRevitFile(upgradeNeeded, resolvedRceVersion);
                }
            }
            catch (RceUtility.RceNotInstalledException)
            {
                // Raised by RceUtility.Resolve when neither the registry nor the 3ds Max engine
                // hive offers a usable engine.
                Util.LogError(Config.Message.Error_RevitNotAvailable);
                return -1;
            }
            catch (RceUtility.RceNotLoadedException)
            {
                // Raised when an engine path was found but its assembly resolver could not be
                // created.
                Util.LogError(Config.Message.Error_RCENotFound);
                return -1;
            }            
            catch (Exception ex)
            {
                // Any other failure is logged with its stack trace and reported to the user as
                // unspecified.
                Util.Log(ex.StackTrace);
                Util.LogError(Config.Message.Error_Unspecified);
                return -1;
            }
            finally
            {
                // The channel is closed before shouldStop is set. The watchdog keeps watching
                // until the very end of Run.
                maxBridge.CloseConnection();
                shouldStop = true;
            }
        }

        /// <summary>
        /// Opens and exports the Revit file using the resolved engine version. It returns 0 on
        /// success, on user abort or after a cancel from 3ds Max, and -1 on errors.
        /// </summary>
        static int ProcessRevitFile(bool upgradeNeeded, string version)
        {
            Util.Log("Import " + Config.RevitFileName + " start");

            try
            {
                // The installed product is disposed when this block ends, after the document has
                // been closed.
                using (var revitProduct = Product.GetInstalledProduct())
                {
                    // Make sure Revit is actually available
                    if (revitProduct == null)
                    {
                        Util.LogError(Config.Message.Error_RevitNotAvailable);
                        return -1;
                    }

                    MaxBridge maxBridge = MaxBridge.Instance;
                    // Progress stages are queued to 3ds Max as messages, not sent synchronously.
                    maxBridge.QueueReportProgressStage(Config.Message.Stage_ConnectRevit);

                    // Set a client application ID
                    ClientApplicationId clientAppId = new ClientApplicationId(
                        new Guid("8D48DA32-F3A3-4343-A78C-B795A76D1339"),
                        "3dsMax",
                        "adsk");
                    clientAppId.SetClientApplicationVer("2024");

                    // Stays null unless the version is "2021" and the file could be opened. The
                    // finally below closes it right after InitShim, so the lock is held only
                    // during engine initialisation.
                    FileStream stream = null;
                    try
                    {   
                        // Lock CoordinationModelDB addin on CAD360 Revit 2021.
                        if (version == "2021")
                        {
                            // Lock on Autodesk.CoordinationModelDB.addin manifest because Revit only supports exclusive acquire during the import of the package.
                            try
                            {
                                // FileShare.None opens the manifest exclusively. If another
                                // converter already holds it, the open throws, the failure is
                                // logged, and initialisation goes ahead without the lock.
                                stream = new FileStream(
                                Path.Combine(RceUtility.GetRcePathFromRegistry(version), "AddIns\\CoordinationModel\\Autodesk.CoordinationModelDB.addin"),
                                FileMode.Open,
                                FileAccess.Read,
                                FileShare.None);
                                stream.Lock(0, stream.Length);
                            }
                            catch
                            { 
                                Util.Log("Could not acquire read lock on the CoordinationModelDB addin file. It is probably already locked by another Revit_converter instance.");
                            }                        
                        }

                        // Flag UI-less Revit if needed by the Autodesk ToS
                        var UILessDisclaimer = RceUtility.IsNewerThanRceVersion(version, "2021")
                            ? "I am an Autodesk Product authorized to use this UI-less functionality. Unauthorized use is a violation of the Autodesk Terms of Service."
                            : "I am authorized by Autodesk to use this UI-less functionality.";
                        // The disclaimer text depends on a string comparison with "2021": "2022"
                        // and later get the first text, "2021" and earlier the second.
                        CompatibilityShims.InitShim(
                            revitProduct,
                            clientAppId,
                            UILessDisclaimer);
                    }
                    finally
                    {
                        if (stream != null)
                        {
                            // Release the CoordinationModelDB lock to avoid blocking
                            // successive imports (CAD360, server mode)
                            stream.Close();
                        }
                    }

                    // The application object is checked separately, since having a product does
                    // not guarantee that an application was created.
                    ApplicationServices.Application thisRevitApp = revitProduct.Application;
                    if (thisRevitApp == null)
                    {
                        Util.LogError(Config.Message.Error_RevitNotAvailable);
                        return -1;
                    }

                    // register handlers
                    thisRevitApp.ProgressChanged += RevitApp_ProgressChanged;
                    // Registered before the document is opened, so failures raised while opening
                    // already go through this processor.
                    ApplicationServices.Application.RegisterFailuresProcessor(new RevitConverterFailureProcessor(true));

                    // prepare to open file
                    OpenOptions openOptions = new OpenOptions();
                    // A workshared file is opened detached from its central model with worksets
                    // kept, so the central model is not touched.
                    openOptions.DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets;

                    FilePath filePath = new FilePath(Config.RevitFileName);

                    // The stage message tells 3ds Max whether the file is also being upgraded
                    // while it opens.
                    maxBridge.QueueReportProgressStage(upgradeNeeded
                        ? Config.Message.Stage_ConvertRevit2
                        : Config.Message.Stage_ConvertRevit1);

                    // open the file
                    var revitDocument = thisRevitApp.OpenDocumentFile(filePath, openOptions);

                    // Reload linked files if valid
                    Util.ReloadLinkedFile(revitDocument);

                    // find a valid 3D-view to use
                    var collector = new FilteredElementCollector(revitDocument);
                    // Only 3D views that are not templates and can be printed are offered.
                    // viewList keeps the collector order, and the user's choice indexes into it.
                    var viewIterator = collector.OfClass(typeof(View3D)).GetElementIterator();
                    var viewList = new List<View3D>();
                    while (viewIterator.MoveNext())
                    {
                        var view3D = viewIterator.Current as View3D;
                        if (view3D == null) continue;
                        if (view3D.IsTemplate || !view3D.CanBePrinted) continue;

                        viewList.Add(view3D);
                    }

                    // Can't read any 3D view from Revit file (is the file corrupted ?)
                    if (viewList.Count <= 0)
                    {
                        // Without a usable 3D view there is nothing to export, so the document is
                        // closed unsaved and the run fails.
                        Util.LogError(Config.Message.Error_ViewNotFound);
                        revitDocument.Close(false);
                        return -1;
                    }

                    // viewToUse is an index into viewList. A value of -1 means the user aborted,
                    // which returns 0 rather than an error.
                    Config.RevitImportOption = maxBridge.GetUserImportOptions(viewList);
                    var idx = Config.RevitImportOption.viewToUse;
                    if (-1 == idx)
                    {
                        revitDocument.Close(false);
                        return 0; // Aborting import
                    }

                    Util.Log($"RevitImportOption view={Config.RevitImportOption.viewToUse}" +
                        $" viewDetail={Config.RevitImportOption.viewDetail}" +
                        $" combine={Config.RevitImportOption.combineOption}" +
                        $" lights={Config.RevitImportOption.importLight} " +
                        $" materials={Config.RevitImportOption.importMaterial}" +
                        $" maxUnitScaleFactor={Config.RevitImportOption.unitScaleFator} " +
                        $" cameras={Config.RevitImportOption.importCamera}" +
                        $" daylight={Config.RevitImportOption.importSunAndSky}" +
                        $" fullscene={Config.RevitImportOption.importFullScene}" +
                        $" rpc={Config.RevitImportOption.importRPC}" +
                        $" bim={Config.RevitImportOption.importBIM}" +
                        $" geometryDetail={Config.RevitImportOption.detailLevel}");
                    // The view is fetched again by id from the document; the id also identifies
                    // the imported view elsewhere through Config.
                    Config.ImportViewId = viewList[idx].Id;
                    var view = revitDocument.GetElement(Config.ImportViewId) as View3D;
                    // Revit to Max scaling factors are inversely proportional between units
                    // i.e. 1 ft in Revit is imported as 30.48 cm in Max
                    float revitToMaxScaleFactor = 1 / Config.RevitImportOption.unitScaleFator;
                    
                    // Set the view detail level if user as requested another one than the view used
                    ViewDetailLevel viewDetail = (ViewDetailLevel) Config.RevitImportOption.viewDetail;
                    // Undefined keeps the view's own detail level. Any other level is set inside a
                    // transaction. The document is closed without saving, so the change never
                    // reaches the file.
                    if (viewDetail != ViewDetailLevel.Undefined)
                    {
                        using (Transaction transaction = new Transaction(revitDocument))
                        {
                            if (transaction.Start("modify view detail level") == TransactionStatus.Started)
                            {
                                // If the level cannot be set, an invalid-operation exception is
                                // logged and the export carries on with the view's current level.
                                try
                                {
                                    view.CanModifyDetailLevel();
                                    view.DetailLevel = viewDetail;

                                    if (transaction.Commit() != TransactionStatus.Committed)
                                    {
                                        Util.Log($"Modify Revit View detail level could not be committed");
                                    }
                                }
                                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                                {
                                    Util.Log($"Cannot modify Revit View detail level setting");
                                }
                            }
                        }
                    }

                    // Disabled view section box if exporting the whole scene
                    if(1 == Config.RevitImportOption.importFullScene && view.IsSectionBoxActive)
                    {
                        // In full-scene mode the section box is turned off so that geometry
                        // outside it is exported too. A failure here is only logged.
                        using (Transaction transaction = new Transaction(revitDocument))
                        {
                            if (transaction.Start("disable view section box") == TransactionStatus.Started)
                            {
                                try
                                {
                                    view.IsSectionBoxActive = false;

                                    if (transaction.Commit() != TransactionStatus.Committed)
                                    {
                                        Util.Log($"Disable Revit View section box could not be committed");
                                    }
                                }
                                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                                {
                                    Util.Log($"Cannot disable Revit View section box");
                                }
                            }
                        }
                    }

                    // Everything before this point was preparation; the stage now tells 3ds Max
                    // the actual import has begun.
                    maxBridge.QueueReportProgressStage(Config.Message.Stage_Import);

                    string iesOutputFolder;
                    try
                    {
                        // IES files go under the project's sceneassets\photometric folder. If
                        // building the path throws, for example on a null or malformed folder, the
                        // system temp folder is used instead.
                        iesOutputFolder = Path.Combine(Config.MaxProjectFolder.Trim(), "sceneassets", "photometric");
                    }
                    catch (Exception e)
                    {
                        // handle this the same way as the ExportContext path handling
                        iesOutputFolder = Path.GetTempPath();
                        Util.Log(e.StackTrace);
                    }



                    // Null blacklist and compositions mean the main export filters nothing. They
                    // stay null unless one of the five combine modes below is chosen.
                    MaxExportContext.GeometryBlackList blacklist = null;
                    IList<string> selectedFilters = null;
                    var combineMode = (Config.CombineOption)Config.RevitImportOption.combineOption;
                    IDictionary<string, HashSet<RevitElement>> combinedObjectCompositions = null;

                    // In these combine modes a first pass exports nothing (every Export flag is
                    // false). It only collects category, family and material names and the
                    // combined object compositions used by the main pass.
                    if (combineMode == Config.CombineOption.ByCategory || 
                        combineMode == Config.CombineOption.ByFamilyType ||
                        combineMode == Config.CombineOption.ByMaterial ||
                        combineMode == Config.CombineOption.ByCategoryMaterial ||
                        combineMode == Config.CombineOption.ByFamilyMaterial)
                    {
                        // Export once in order to collect combined objects names
                        MaxExportContext.ExporterOptions filterContextExporterOptions =
                            new MaxExportContext.ExporterOptions()
                            {
                                ExportGeometry = false,
                                ExportBIM = false,
                                ExportLights = false,
                                ExportRPCs = false,
                                ExportMaterials = false,
                                ExportCameras = false,
                                BlackList = null,
                                CombineMode = combineMode,
                                ExpectedCombinedObjectsCompositions = null,
                                DetailLevel = Config.RevitImportOption.detailLevel,
                                Revit2MaxScaleFactor = revitToMaxScaleFactor,
                                ImportFullScene = (Config.RevitImportOption.importFullScene == 1),
                                IesFolder = iesOutputFolder,
                            };
                        MaxExportContext filterContext = new MaxExportContext(revitDocument, filterContextExporterOptions);
                        var customExporter = new CustomExporter(revitDocument, filterContext);

                        CompatibilityShims.ExportShim(customExporter, view);
                        // Disposing the first exporter frees what it held before the main exporter
                        // is created.
                        customExporter.Dispose();
                        combinedObjectCompositions 
                            = filterContext.CombinedObjectCompositions;

                        blacklist = new MaxExportContext.GeometryBlackList();

                        // Matches a trailing count such as " (12)", so "Walls (12)" becomes
                        // "Walls".
                        string objectCountSuffix = @" \(\d+\)$";
                        
                        IList<string> filters;
                        // Each case shows the user a name list and blacklists the names left
                        // unselected. For example, filters {Walls, Doors, Roofs} with {Walls}
                        // selected give the blacklist {Doors, Roofs}; an empty selection
                        // blacklists every name.
                        switch (combineMode)
                        {
                            case Config.CombineOption.ByCategory:
                                filters = filterContext.GetCategories(false);
                                selectedFilters = maxBridge.GetSelectFilterList((int)combineMode, filters);
                                blacklist.Categories = new HashSet<string>(filters.Except(selectedFilters));
                                break;
                            case Config.CombineOption.ByFamilyType:
                                filters = filterContext.GetFamilies(false);
                                selectedFilters = maxBridge.GetSelectFilterList((int)combineMode, filters);
                                blacklist.FamilyTypes = new HashSet<string>(filters.Except(selectedFilters));
                                break;
                            case Config.CombineOption.ByMaterial:
                                // Material filter names are the keys of the material map gathered
                                // in the first pass.
                                filters = filterContext.Materials.Keys.ToList();
                                selectedFilters = maxBridge.GetSelectFilterList((int)combineMode, filters);
                                blacklist.Materials = new HashSet<string>(filters.Except(selectedFilters));
                                break;
                            case Config.CombineOption.ByCategoryMaterial:
                            {
                                // Each listed category shows how many composition keys start with
                                // its name. For example, two such keys make the item read "Walls
                                // (2)".
                                var categoryMaterialObjects = filterContext.CombinedObjectCompositions.Keys;
                                filters = filterContext.GetCategories(false);
                                // List item displayed to the user is built by concatenating 
                                // an element of the category list 
                                // + something like " ({}-digit number)"
                                var selectFilters = filters
                                    .Select(i => $"{i} ({categoryMaterialObjects.Count(k => k.StartsWith(i))})")
                                    .ToList();
                                selectedFilters = maxBridge.GetSelectFilterList((int)combineMode, selectFilters);
                                // Remove the " ({}-digit number)" suffix
                                selectedFilters = selectedFilters
                                    .Select(f => Regex.Replace(f, objectCountSuffix, string.Empty))
                                    .ToList();
                                blacklist.Categories = new HashSet<string>(filters.Except(selectedFilters));
                                break;
                            }
                            case Config.CombineOption.ByFamilyMaterial:
                            {
                                var familyMaterialObjects = filterContext.CombinedObjectCompositions.Keys;
                                filters = filterContext.GetFamilies(false);
                                // Same labelling as the category case, counting composition keys
                                // that start with each family name.
                                var selectFilters = filters
                                    .Select(i => $"{i} ({familyMaterialObjects.Count(k => k.StartsWith(i))})")
                                    .ToList();
                                selectedFilters = maxBridge.GetSelectFilterList((int)combineMode, selectFilters);
                                selectedFilters = selectedFilters
                                    .Select(f => Regex.Replace(f, objectCountSuffix, string.Empty))
                                    .ToList();
                                // The stripped family names are subtracted from the full list, as
                                // in the category case.
                                blacklist.FamilyTypes = new HashSet<string>(filters.Except(selectedFilters));
                                break;
                            }
                        }
                    }

                    // Track progress during the main export
                    maxBridge.EnableProgressTracking = true;

                    // Each option flag is on only when the user's value is exactly 1. The
                    // blacklist and expected compositions from the first pass, if it ran, shape
                    // the main export.
                    MaxExportContext.ExporterOptions exporterOptions =
                        new MaxExportContext.ExporterOptions()
                        {
                            ExportGeometry = true,
                            ExportBIM = (Config.RevitImportOption.importBIM == 1),
                            ExportLights = (Config.RevitImportOption.importLight == 1),
                            ExportRPCs = (Config.RevitImportOption.importRPC == 1),
                            ExportMaterials = (Config.RevitImportOption.importMaterial == 1),
                            ExportCameras = (Config.RevitImportOption.importCamera == 1),
                            BlackList = blacklist,
                            CombineMode = combineMode,
                            ExpectedCombinedObjectsCompositions = combinedObjectCompositions,
                            DetailLevel = Config.RevitImportOption.detailLevel,
                            Revit2MaxScaleFactor = revitToMaxScaleFactor,
                            ImportFullScene = (Config.RevitImportOption.importFullScene == 1),
                            IesFolder = iesOutputFolder,
                        };

                    MaxExportContext context = new MaxExportContext(revitDocument, exporterOptions);

                    var mainExporter = new CustomExporter(revitDocument, context);

                    // Without camera import only the chosen view is exported. With cameras, every
                    // view in viewList is exported through the same exporter, the chosen view
                    // included.
                    if (Config.RevitImportOption.importCamera == 0)
                    {
                        CompatibilityShims.ExportShim(mainExporter, view);
                    }
                    else
                    {
                        foreach (var v in viewList)
                        {
                            // Views other than the chosen one have every hideable element hidden
                            // temporarily inside a transaction, so their export mainly yields the
                            // camera. If hiding fails, the failure is logged and the view is still
                            // exported.
                            if (v.Id.IntegerValue != view.Id.IntegerValue)
                            {
                                try
                                {
                                    Util.RunAsTransaction("Hide all elements on camera only view.",
                                        revitDocument,
                                        delegate
                                        {
                                            var collection = new FilteredElementCollector(revitDocument, v.Id)
                                                .ToArray()
                                                .Where(x => x.CanBeHidden(v));
                                            var ids = collection.Select(x => x.Id);
                                            if (ids.Any())
                                            {
                                                v.HideElementsTemporary(ids.ToArray());
                                            }
                                        });
                                }
                                catch
                                {
                                    Util.Log("Error : unable to hide elements on view " + v.Name + ". " +
                                        "Exporting the camera for thisview might be slower.");
                                }
                            }
                            CompatibilityShims.ExportShim(mainExporter, v);
                        }
                    }

                    // Free memory from possibly processed geometry
                    mainExporter.Dispose();

                    // Extract collected BIM to 3ds Max
                    foreach (var nestedListOfElementsByHierarchy in context.BimQueries)
                    {
                        // Each BIM query pairs a first value passed straight through with a set of
                        // elements whose metadata is extracted here, creating one native BIM block
                        // per query.
                        IntPtr pBimData = Util.IEDB_CreateBimData(
                            nestedListOfElementsByHierarchy.Item1,
                            MaxExportContext.ExtractElementMetadata(nestedListOfElementsByHierarchy.Item2));
                        maxBridge.QueueBim(pBimData);
                    }

                    // Read Revit DayLight params and send it to 3ds Max
                    if (1 == Config.RevitImportOption.importSunAndSky)
                    {
                        // Daylight is read from the chosen view only, after geometry and BIM have
                        // been queued.
                        DaylightConverter.ExportDayLight(view, revitToMaxScaleFactor);
                    }

                    maxBridge.QueueReportProgressStage(Config.Message.Stage_Done);
                    // The Done stage is queued before CompleteQueue, so 3ds Max receives it along
                    // with the other queued requests.
                    maxBridge.CompleteQueue();

                    // Closing without saving discards the detail level, section box and element
                    // hiding changes made above.
                    revitDocument.Close(false);
                }
            }
            catch (Exception e)
            {
                // An exception after a cancel from 3ds Max counts as a normal end and returns 0.
                // Otherwise it is logged and reported as an unspecified error.
                if (!Config.Cancelled)
                {
                    Util.LogException(e);
                    Util.LogError(Config.Message.Error_Unspecified);
                    return -1;
                }
                else
                {
                    // export aborted because 3dsMax cancelled the scene import
                    return 0;
                }
            }

            return 0;
        }

        /// <summary>
        /// Only position changes are forwarded, and QueueReportProgress receives no value from the
        /// event.
        /// </summary>
        public static void RevitApp_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.Stage == ProgressStage.PositionChanged)
            {
                // Forward Revit's progress to 3dsMax
                MaxBridge.Instance.QueueReportProgress();
            }
        }
    }
}
