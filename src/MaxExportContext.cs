/*
 * Receives the Revit render walk through the IExportContext callbacks and turns elements, meshes,
 * materials, lights, RPC content and cameras into native handles that are queued on the MaxBridge
 * singleton. Per-element and per-instance state is kept on parallel stacks that each Begin
 * callback pushes and the matching End callback pops, so the callbacks must arrive properly
 * nested. Polymesh callbacks collect meshes into the Meshes collection, and OnElementEnd later
 * pairs them with element geometries by geometry id. Depending on the combine mode, geometry is
 * written per element, per accumulated group once it reaches its expected size, or as one object
 * at view end. Heavy geometry work runs on background workers, so Start must be called before the
 * walk and Finish after it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Visual;
using System.IO;

namespace RevitConverter
{
    /// <summary>
    /// Callback target for a custom export walk; one instance serves one export of one document and
    /// keeps its element, material and combine bookkeeping across the whole walk.
    /// </summary>
    internal class MaxExportContext : IExportContext
    {
        /// <summary>
        /// Settings read throughout the walk; when the constructor receives null, a
        /// default-constructed set is used, so every flag here defaults as initialised below.
        /// </summary>
        public class ExporterOptions
        {
            /// <summary>
            /// When false and the view has a section box, OnViewBegin reads that box and elements
            /// outside it get collision ids for their instances.
            /// </summary>
            public bool ImportFullScene;
            public bool ExportGeometry = true;
            public bool ExportLights = true;
            public bool ExportRPCs = true;
            public bool ExportBIM = true;
            public bool ExportMaterials = true;
            public bool ExportCameras = true;
            /// <summary>
            /// Multiplies every exported position: vertices, instance, light and RPC origins,
            /// camera distances and origin, and UVs.
            /// </summary>
            public float Revit2MaxScaleFactor = 1.0f;
            /// <summary>
            /// Faces and polymeshes whose material, category or family type appears in any set here
            /// are skipped; a null set matches nothing.
            /// </summary>
            public GeometryBlackList BlackList;
            /// <summary>
            /// Chooses how geometry is grouped: per element, into one object, or into groups keyed
            /// by category, family type, material or their pairs.
            /// </summary>
            public Config.CombineOption CombineMode;
            /// <summary>
            /// Written to the view node's LevelOfDetail when the export view begins.
            /// </summary>
            public int DetailLevel = 8;
            /// <summary>
            /// Target membership of each combined group; a group is exported once its accumulated
            /// set has this many elements.
            /// </summary>
            public IDictionary<string, HashSet<RevitElement>> ExpectedCombinedObjectsCompositions;
            /// <summary>
            /// Folder where IES light profiles are written; file names from assets are only written
            /// when they resolve inside it.
            /// </summary>
            public string IesFolder = Path.GetTempPath();
        }

        /// <summary>
        /// Filters tested by IsBlackListedGeometry; each set is optional.
        /// </summary>
        public class GeometryBlackList
        {
            public HashSet<string> Materials;
            public HashSet<string> FamilyTypes;
            public HashSet<string> Categories;
        }

        /// <summary>
        /// Receives every created handle (geometry, instance, asset, light, RPC, camera) through
        /// its Queue methods.
        /// </summary>
        private MaxBridge _bridge = MaxBridge.Instance;
        /// <summary>
        /// Counter for instances of elements outside the section box; the first one gets 10000001,
        /// so each such instance has an id no other instance shares.
        /// </summary>
        private int mCollisionId = 10000000;
        private Document mDoc;
        private Options mGeomOption = new Options();
        /// <summary>
        /// Top entry is the document being walked: the host document with an empty Guid at the
        /// bottom, plus one entry with a fresh Guid per open link.
        /// </summary>
        private Stack<RevitDocumentInstance> mDocInstanceStack;

        /// <summary>
        /// One entry per open element or instance; true means its geometry must not be collected
        /// again.
        /// </summary>
        private Stack<bool> mSkipActionStack = new Stack<bool>();
        /// <summary>
        /// Holds one entry per currently open link, so a non-zero count means the walk is inside a
        /// linked document.
        /// </summary>
        private Stack<bool> mIfLinkDoc = new Stack<bool>();
        /// <summary>
        /// Ids of the open element and instance scopes; the top is the id stamped on meshes and
        /// lights found now.
        /// </summary>
        private Stack<string> mGeometryIdStack = new Stack<string>();
        /// <summary>
        /// Ids of instances whose meshes were already collected, so later instances with the same
        /// id and unmodified geometry reuse them.
        /// </summary>
        private IList<string> mInstanceList = new List<string>();

        /// <summary>
        /// Per open scope, whether OnPolymesh produced at least one mesh inside it; only then is a
        /// geometry entry added at scope end.
        /// </summary>
        private Stack<bool> mHasMesh = new Stack<bool>();
        private Stack<bool> mIfStair = new Stack<bool>();
        /// <summary>
        /// Session ids of instances met inside a stair element; an element whose id is in this list
        /// is skipped when met later as a separate element.
        /// </summary>
        private IList<int> mStairComponentList = new List<int>();
        /// <summary>
        /// Per open element, whether the family instance has modified geometry, which disables
        /// instance reuse under it.
        /// </summary>
        private Stack<bool> mIfGeomModified = new Stack<bool>();

        private bool mSectionBoxEnabled;
        private bool mInSectionBox;
        private BoundingBoxXYZ mSectionBox;

        /// <summary>
        /// Name of the material last announced by OnMaterial; every following face and polymesh is
        /// attributed to it.
        /// </summary>
        private string mCurMatId = string.Empty;
        /// <summary>
        /// Finished elements keyed by their "[guid,id]" string; presence here makes OnElementBegin
        /// skip a revisit.
        /// </summary>
        private Dictionary<string, RevitElement> mElementDict = new Dictionary<string, RevitElement>();
        private Stack<RevitElement> mCurElementStack = new Stack<RevitElement>();
        /// <summary>
        /// Accumulated world transform; the bottom is identity and each instance or link pushes the
        /// product with its own transform.
        /// </summary>
        private Stack<Transform> mTransformStack;

        /// <summary>
        /// Work queue filled on the walk thread and drained by the workers started in Start.
        /// </summary>
        private BlockingCollection<Action> _objectExportActions;
        private Task _objectExportTask;

        public HashSet<string> Categories { get; } = new HashSet<string>();
        public HashSet<string> Families { get; } = new HashSet<string>();

        public IDictionary<string, AssetWrapper> LightAssets { get; } = new Dictionary<string, AssetWrapper>();
        public IDictionary<string, RevitMaterial> Materials = new Dictionary<string, RevitMaterial>();
        /// <summary>
        /// Every mesh collected by OnPolymesh, tagged with the geometry id it belongs to; geometry
        /// export filters it by that id.
        /// </summary>
        public BlockingCollection<RevitMesh> Meshes { get; } = new BlockingCollection<RevitMesh>();


        /// <summary>
        /// List of BIM queries to be processed.
        /// Item1 = instance id, Item2 = element
        /// </summary>
        public IList<Tuple<string, RevitElement>> BimQueries = new List<Tuple<string, RevitElement>>();

        /// <summary>
        /// Collection of Revit dependent object types that have been exported, mapped to their geometries
        /// </summary>
        private IDictionary<string, double[]> _exportedInstances = new ConcurrentDictionary<string, double[]>(); // updated when the first geometry of a shared instance has been exported

        /// <summary>
        /// Collection of material types that have been exported, keyed by the material private Name
        /// </summary>
        private readonly HashSet<string> _exportedMaterials = new HashSet<string>(); // it's a flag, if this list changes then we messed up something

        /// <summary>
        /// Collection of identifiers qualifying the definition of combined objects (key) as well as an volatile accumulation of RevitElement making up the definition as the export occurs.
        /// </summary>
        public IDictionary<string, HashSet<RevitElement>> CombinedObjectCompositions = new Dictionary<string, HashSet<RevitElement>>();

        /// <summary>
        /// Collection of which elements (as identified by the RevitElement's Id property) use which materials
        /// </summary>
        private readonly IDictionary<string, HashSet<string>> _geometryMaterials = new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// Shortcut to the scale factor in the options.
        /// </summary>
        private float Revit2MaxScaleFactor => _options.Revit2MaxScaleFactor;

        private IDictionary<string, HashSet<RevitElement>> ExpectedCombinedObjectsCompositions => _options.ExpectedCombinedObjectsCompositions;

        /// <summary>
        /// Maps geometry ids to a lock object shared by all elements that use any of those ids, so
        /// their geometry export runs one at a time.
        /// </summary>
        private IDictionary<string, object> _combineLocks = new ConcurrentDictionary<string, object>();

        /// <summary>
        /// Never null after construction.
        /// </summary>
        private ExporterOptions _options;

        /// <summary>
        /// Seeds both stacks so a Peek always has an entry: the host document with an empty Guid,
        /// and identity as the root transform.
        /// </summary>
        public MaxExportContext(Document doc, ExporterOptions options = null)
        {
            mDoc = doc;
            mDocInstanceStack = new Stack<RevitDocumentInstance>();
            mDocInstanceStack.Push(new RevitDocumentInstance
            {
                guid = Guid.Empty,
                document = mDoc
            });
            mTransformStack = new Stack<Transform>();
            mTransformStack.Push(Transform.Identity);
            _options = options ?? new ExporterOptions();
        }

        /// <summary>
        /// By default returns only categories that at least one recorded element with geometry
        /// uses; the flag returns every category seen.
        /// </summary>
        public IList<string> GetCategories(bool includeEmptyCategories = false)
        {
            if (includeEmptyCategories)
            {
                // Copies the set so callers get a list independent of later additions.
                return _categories.ToList();
            }

            // Scans all recorded elements for each category, so the cost grows with categories
            // times elements.
            return _categories.Where(c => mElementDict.Values.Any(e => e.category == c && e.hasGeometry)).ToList();
        }
        /// <summary>
        /// Same filter as GetCategories, applied to family type names (AddCategoryAndType stores
        /// familyType in this set).
        /// </summary>
        public IList<string> GetFamilies(bool includeEmptyFamilies = false)
        {
            if (includeEmptyFamilies)
            {
                return _families.ToList();
            }

            return _families.Where(f => mElementDict.Values.Any(e => e.familyType == f && e.hasGeometry)).ToList();
        }

        private HashSet<string> _categories = new HashSet<string>();
        private HashSet<string> _families = new HashSet<string>();
        #region ObjectExportTask

        /// <summary>
        /// Must run before the walk begins, because OnElementEnd and ExportCompletedCombinedObjects
        /// add to the queue created here.
        /// </summary>
        public bool Start()
        {
            // Unbounded queue; producers never block when adding.
            _objectExportActions = new BlockingCollection<Action>();

            // The outer task only hosts Parallel.Invoke, so Finish can wait on one task for all
            // workers.
            _objectExportTask = Task.Factory.StartNew(() =>
            {
                Action workerAction = () =>
                {
                    // GetConsumingEnumerable blocks while the queue is empty and ends only after
                    // CompleteAdding, so each worker keeps running until Finish.
                    foreach (Action action in _objectExportActions.GetConsumingEnumerable())
                    {
                        action();
                    }
                };

                var processorCount = Environment.ProcessorCount;
                // Starts one worker per processor; all share the same queue, so actions may run in
                // any order and concurrently.
                Parallel.Invoke(new ParallelOptions { MaxDegreeOfParallelism = processorCount }, Enumerable.Repeat(workerAction, processorCount).ToArray());
            });

            return true;
        }


        /// <summary>
        /// Call once after the walk; the actions already queued still run, and this returns only
        /// when every worker has drained the queue.
        /// </summary>
        public void Finish()
        {
            _objectExportActions.CompleteAdding();
            _objectExportTask.Wait();
        }
        #endregion

        #region IExportContext implementations

        /// <summary>
        /// Cancellation is read from the shared Config flag that the Revit walk polls.
        /// </summary>
        public bool IsCanceled()
        {
            return Config.Cancelled;
        }

        /// <summary>
        /// Builds the record for an element and pushes it onto mCurElementStack, so the caller must
        /// not push a second entry for the same scope.
        /// </summary>
        private RevitElement CreateRevitElement(Element element)
        {
            string categoryName = element.GetCategorySafe()?.Name;
            string familyName = element.get_Parameter(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM)?.AsValueString();
            string familyTypeName = element.get_Parameter(BuiltInParameter.SYMBOL_NAME_PARAM)?.AsValueString();

            // Elements without family parameters fall back to the category name, so the family
            // name and type are never null unless the category name is null too.
            if (familyName == null)
                familyName = categoryName;
            if (familyTypeName == null)
                familyTypeName = categoryName;

            var itemName = element.Name;

            // The id is the scope id pushed by OnElementBegin just before; the name reads like
            // "Doors Entry [1234]" with the integer element id at the end.
            var revitElement = new RevitElement
            {
                id = mGeometryIdStack.Peek(),
                name = $"{familyName} {itemName} [{element.Id.IntegerValue}]",
                category = categoryName,
                familyName = familyName,
                familyType = familyTypeName,
            };

            revitElement.properties.Add(new Property("id", Convert.ToString(element.Id.IntegerValue)));
            revitElement.properties.Add(new Property("Category Name", categoryName));
            revitElement.properties.Add(new Property("Family Name", familyName));
            revitElement.properties.Add(new Property("Type Name", familyTypeName));

            // Parameter sets are stored as live collections and only read later when metadata is
            // built.
            if (_options.ExportBIM)
            {
                var documentTitle = mDocInstanceStack.Peek().document.Title;
                revitElement.properties.Add(new Property("Document", documentTitle));

                revitElement.instanceProps = element.Parameters;

                // Looked up in the document on top of the stack, so elements from a link resolve
                // their type in that link.
                if (mDocInstanceStack.Peek().document.GetElement(element.GetTypeId()) is ElementType elementType)
                {
                    revitElement.typeProps = elementType.Parameters;
                }

                if (element is TopographySurface topographySurface)
                {
                    revitElement.properties.Add(new Property("IsSiteSubRegion", topographySurface.IsSiteSubRegion.ToString()));
                }

                if (element is FamilyInstance familyInstance)
                {
                    // Phase and room queries can throw for some instances; failures are logged and
                    // the element keeps whatever properties were added before the failure.
                    try
                    {
                        Phase phase = element.Document.GetElement(element.CreatedPhaseId) as Phase;
                        BuiltInCategory builtInCategory = familyInstance.GetCategoryIdSafe();
                        // Hand and facing flips and to/from rooms are recorded for doors and
                        // windows only; the plain room id is tried for every family instance.
                        if (builtInCategory == BuiltInCategory.OST_Doors || builtInCategory == BuiltInCategory.OST_Windows)
                        {
                            revitElement.properties.Add(new Property("FlippedX", familyInstance.HandFlipped.ToString()));
                            revitElement.properties.Add(new Property("FlippedY", familyInstance.FacingFlipped.ToString()));
                            Room toRoom = familyInstance.get_ToRoom(phase);
                            if (toRoom != null)
                                revitElement.properties.Add(new Property("ToRoom Id", toRoom.Id.ToString()));
                            Room fromRoom = familyInstance.get_FromRoom(phase);
                            if (fromRoom != null)
                                revitElement.properties.Add(new Property("FromRoom Id", fromRoom.Id.ToString()));
                        }
                        Room room = familyInstance.get_Room(phase);
                        if (room != null)
                            revitElement.properties.Add(new Property("Room Id", room.Id.ToString()));
                    }
                    catch (Exception ex)
                    {
                        Util.Log("Ignore exception: " + ex.ToString());
                    }
                }
            }

            mCurElementStack.Push(revitElement);

            return revitElement;
        }

        /// <summary>
        /// Fills the sets read by GetCategories and GetFamilies; the family set holds the type
        /// name.
        /// </summary>
        private void AddCategoryAndType(RevitElement revitElement)
        {
            _categories.Add(revitElement.category);
            _families.Add(revitElement.familyType);
        }

        /// <summary>
        /// Adds the element to the group for this key, creating the group on first use; the set
        /// ignores a second add of the same element object.
        /// </summary>
        private void UpdateCombinedObjectDefinition(string combinedObjectIdentifier, RevitElement element)
        {
            if (!CombinedObjectCompositions.TryGetValue(combinedObjectIdentifier, out HashSet<RevitElement> combiningElementIds))
            {
                combiningElementIds = new HashSet<RevitElement>();
                CombinedObjectCompositions[combinedObjectIdentifier] = combiningElementIds;
            }

            combiningElementIds.Add(element);
        }

        /// <summary>
        /// True when there is no active section box, when the element has no geometry, or when its
        /// bounding box passes Util.TestInclusion against the box.
        /// </summary>
        private bool IfInSectionBox(Element element)
        {
            bool inBox = true;
            if (mSectionBoxEnabled)
            {
                var geomElement = element.get_Geometry(mGeomOption);
                if (null != geomElement && !Util.TestInclusion(geomElement.GetBoundingBox(), mSectionBox))
                    inBox = false;
            }
            return inBox;
        }

        /// <summary>
        /// Opens an element scope; every return path pushes exactly one entry on the id, mesh,
        /// modified-geometry, skip and element stacks, which OnElementEnd pops again.
        /// </summary>
        public RenderNodeAction OnElementBegin(ElementId elementId)
        {
            Document doc = mDocInstanceStack.Peek().document;
            Element element = doc.GetElement(elementId);
            int sessionId = elementId.IntegerValue;
            // For the host document the Guid part is the empty Guid; for a link it is the Guid
            // created in OnLinkBegin, so equal element ids in different links stay distinct.
            string id = string.Format("[{0},{1}]", mDocInstanceStack.Peek().guid, sessionId);

            mGeometryIdStack.Push(id);
            mHasMesh.Push(false);

            if (element is FamilyInstance familyInstance)
            {
                // Modified family geometry cannot share meshes with other instances of its symbol,
                // so this flag disables reuse in OnInstanceBegin.
                mIfGeomModified.Push(familyInstance.HasModifiedGeometry());
            }
            else
            {
                mIfGeomModified.Push(false);
            }

            // Repeat visits and category-less elements push a null element, which makes
            // OnElementEnd return right away; the stair flag is not pushed on this path.
            if (mElementDict.ContainsKey(id) || element.GetCategorySafe() == null)
            {
                mSkipActionStack.Push(true);
                mCurElementStack.Push(null);
                return RenderNodeAction.Skip;
            }

            BuiltInCategory builtInCategory = element.GetCategoryIdSafe();
            if (BuiltInCategory.OST_Stairs == builtInCategory)
            {
                // Flags stair scopes so OnInstanceBegin records their component instance ids.
                mIfStair.Push(true);
            }
            else
            {
                mIfStair.Push(false);
            }

            // Ids recorded while walking a stair are skipped here so the same component is not
            // exported twice.
            if (mStairComponentList.Contains(sessionId))
            {
                mSkipActionStack.Push(true);
                mCurElementStack.Push(null);
                return RenderNodeAction.Skip;
            }

            // Elements whose type is a ViewFamilyType are skipped.
            if (doc.GetElement(element.GetTypeId()) is ViewFamilyType)
            {
                mSkipActionStack.Push(true);
                mCurElementStack.Push(null);
                return RenderNodeAction.Skip;
            }

            if (!mElementDict.ContainsKey(id))
            {
                RevitElement revitElement = CreateRevitElement(element);
                AddCategoryAndType(revitElement);

                // For category and family type grouping, membership is known at element begin;
                // material groups are only known after faces are seen and are handled in
                // OnElementEnd.
                switch (_options.CombineMode)
                {
                    case Config.CombineOption.ByCategory:
                        UpdateCombinedObjectDefinition(revitElement.category, revitElement);
                        break;
                    case Config.CombineOption.ByFamilyType:
                        UpdateCombinedObjectDefinition(revitElement.familyType, revitElement);
                        break;
                }
                mSkipActionStack.Push(false);
            }
            // Stored for the instances visited under this element; OnInstanceBegin reads it to
            // assign collision ids.
            mInSectionBox = IfInSectionBox(element);

            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// Export the object to the REP file; if geometry is to be collected until the whole file is processed (and then exported),
        /// this must be called at that time to trigger the writes to disk.
        /// If geometry information is not required, connects the combined assembly so the BIM information retains accurate.
        /// </summary>
        /// <param name="combinedObjectIdentifier"></param>
        private void ExportCombinedObject(IEnumerable<RevitElement> elements, string combinedObjectIdentifier)
        {
            // Pairs each element with its meshes from the shared Meshes collection.
            IList<CombinedData> combineInfo = CombineHelper.BuildCombineData(elements, Meshes);

            string referringId = combinedObjectIdentifier;
            string instanceID = Guid.NewGuid().ToString();
            // The group key serves as both the referring id and the name, so all parts appear
            // under one instance named after the group.
            IntPtr pInstance = Util.IEDB_CreateInstance(instanceID, referringId, Util.ConvertMatrix(Transform.Identity), referringId, "");
            IntPtr pGeometry = Util.IEDB_CreateGeomObject(referringId);
            IntPtr meshData = Util.IEDB_CreateMeshData(referringId);

            IList<RevitMesh> allTransformedMeshes = CombineHelper.GetTransformedMeshList(combineInfo, combinedObjectIdentifier, _options.CombineMode);
            // An empty group returns before anything is queued on the bridge.
            if (!allTransformedMeshes.Any()) return;

            // Vertices are converted to floats relative to coordinate.origin_offset, and
            // coordinate.offset_trans is passed as the sub-geometry transform.
            GeometryCoordinate coordinate = GeometryCoordinate.AjustCoordinate(allTransformedMeshes);
            
            foreach (RevitMesh aggregateData in allTransformedMeshes)
            {
                Util.IEDB_AppendMeshData(
                    meshData, Util.ToFloatArray(aggregateData.VertexArray, aggregateData.NumberOfPoints, coordinate.origin_offset),
                    aggregateData.NumberOfPoints, aggregateData.FaceIdxArray, aggregateData.NumberOfFacet,
                    aggregateData.NormalArray, aggregateData.NumberOfNormals, aggregateData.NormalFaceIndex,
                    aggregateData.UvArray, aggregateData.NumberOfUVs, aggregateData.UvFaceIndex, aggregateData.MatId);
            }

            Util.IEDB_AppendSubGeometry(pGeometry, referringId, referringId, "", Util.ConvertMatrix(coordinate.offset_trans));

            // Gathers the BIM parameters of the group members into one buffer, attached only when
            // it is non-empty.
            string parameterBuffer = CombineHelper.ExtractCombinedObjectMetadata(CombineHelper.GetCombinedPlusInfo(combineInfo, combinedObjectIdentifier, _options.CombineMode));
            if (!string.IsNullOrEmpty(parameterBuffer))
            {
                Util.IEDB_Instance_AddParamBuffer(pInstance, parameterBuffer);
            }

            _bridge.QueueGeometry(meshData, pGeometry);
            _bridge.QueueInstance(pInstance);
        }

        /// <summary>
        /// Pops every per-element stack in the same order OnElementBegin pushed them, even on early
        /// return, so nesting stays balanced.
        /// </summary>
        public void OnElementEnd(ElementId elementId)
        {
            string id = mGeometryIdStack.Pop();
            RevitElement curRevitElement = mCurElementStack.Pop();
            bool skip = mSkipActionStack.Pop();
            bool hasMeshGeo = mHasMesh.Pop();
            mIfGeomModified.Pop();

            // The stair stack is only pushed once the first skip check in OnElementBegin has
            // passed, hence the count check before popping.
            if (mIfStair.Count() != 0)
            {
                mIfStair.Pop();
            }

            if (curRevitElement == null)
            {
                return;
            }

            if (skip && mIfLinkDoc.Count() == 0)
                return;

            // Uses the transform on top of the stack, which at element level is the accumulated
            // link transform or identity.
            var revitInstance = new RevitGeometry
            {
                id = id,
                name = curRevitElement.name,
                transform = mTransformStack.Peek()
            };

            // A geometry entry is added when this element produced meshes itself, or when a
            // skipped element is inside a link.
            if (hasMeshGeo && !skip)
            {
                curRevitElement.geometries.Add(revitInstance);
            }
            else if (skip && mIfLinkDoc.Count() != 0)
            {
                curRevitElement.geometries.Add(revitInstance);
            }

            if (!skip)
            {
                // In material grouping modes the element joins one group per material its faces
                // used; with materials "Glass" and "Steel" and category "Windows",
                // ByCategoryMaterial adds it to "Windows_Glass" and "Windows_Steel".
                if (_options.CombineMode == Config.CombineOption.ByMaterial ||
                    _options.CombineMode == Config.CombineOption.ByCategoryMaterial ||
                    _options.CombineMode == Config.CombineOption.ByFamilyMaterial)
                {
                    if (_geometryMaterials.ContainsKey(curRevitElement.id))
                    {
                        foreach (string material in _geometryMaterials[curRevitElement.id])
                        {
                            string dictionaryKey = string.Empty;
                            switch(_options.CombineMode)
                            {
                                case Config.CombineOption.ByMaterial:
                                    dictionaryKey = material;
                                    break;
                                case Config.CombineOption.ByCategoryMaterial:
                                    dictionaryKey = curRevitElement.category + "_" + material;
                                    break;
                                case Config.CombineOption.ByFamilyMaterial:
                                    dictionaryKey = curRevitElement.familyType + "_" + material;
                                    break;
                                default:
                                    throw new Exception("Unable to create an object identifier for the received combine mode (" + _options.CombineMode.ToString() + ").");

                            }
                            UpdateCombinedObjectDefinition(dictionaryKey, curRevitElement);

                        }
                    }
                }

                // Registered only now, so OnElementBegin skips this id on every later visit.
                mElementDict[id] = curRevitElement;

                if (_options.ExportGeometry)
                {
                    // Depending on the combine mode a number of things happen to the geometry:
                    // 1. None: Export the geometry of the element in USD; nothing else happens
                    // 2. AsOneObject: The geometry of the element is exported to the REP
                    //                 file, however the USD only connects it to a part of a combined model;
                    //                 nothing else happens

                    switch (_options.CombineMode)
                    {
                        // One instance and geometry per element; the geometry work runs on the
                        // workers.
                        case Config.CombineOption.None:
                            // We're more or less guaranteed to have the same object shared multiple times, allow for locking on object write
                            object geometryLock;

                            // if there's already a lock on one of the shared objects
                            RevitGeometry geometry = curRevitElement.geometries.FirstOrDefault(g => _combineLocks.ContainsKey(g.id));
                            if (geometry == null)
                            {
                                geometryLock = new object();
                            }
                            else
                            {
                                geometryLock = _combineLocks[geometry.id];
                            }

                            // Ids not yet known get the chosen lock; ids that already have one
                            // keep it.
                            foreach (RevitGeometry geom in curRevitElement.geometries)
                            {
                                if (!_combineLocks.ContainsKey(geom.id))
                                {
                                    _combineLocks.Add(geom.id, geometryLock);
                                }
                            }

                            string referringId = revitInstance.id;
                            string instanceID = Guid.NewGuid().ToString();
                            // The instance handle is created on the walk thread; only geometry
                            // filling is deferred.
                            IntPtr pInstance = Util.IEDB_CreateInstance(instanceID, revitInstance.name, Util.ConvertMatrix(Transform.Identity), referringId, "");

                            // Pairs the new instance id with the element for the later BIM pass.
                            this.BimQueries.Add(new Tuple<string, RevitElement>(instanceID, curRevitElement));

                            _objectExportActions.Add(() =>
                            {
                                // FillGeometryData reads and writes _exportedInstances for the
                                // shared id; the lock keeps two workers from both exporting full
                                // meshes for it.
                                lock (geometryLock)
                                {
                                    IntPtr pGeometry = Util.IEDB_CreateGeomObject(referringId);
                                    // meshData stays zero when the geometry is only a reference to
                                    // one already exported.
                                    this.FillGeometryData(pGeometry, curRevitElement, out IntPtr meshData);

                                    _bridge.QueueGeometry(meshData, pGeometry);
                                    _bridge.QueueInstance(pInstance);
                                }
                            });
                            break;
                        // Nothing is exported per element; OnViewEnd writes every element as one
                        // object.
                        case Config.CombineOption.AsOneObject:
                            // Do nothing here
                            break;
                        default:
                            // Grouped modes check after each element whether any group is now
                            // complete.
                            ExportCompletedCombinedObjects();
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Queues each group whose current size equals its expected size, then removes it from the
        /// expected map so it is queued only once.
        /// </summary>
        private void ExportCompletedCombinedObjects()
        {
            // if there's nothing to do return early
            if (ExpectedCombinedObjectsCompositions == null) return;

            // A group absent from the expected map is never exported here; count equality is the
            // only completeness test.
            foreach (string combineObject in CombinedObjectCompositions.Keys.Where(id => ExpectedCombinedObjectsCompositions.ContainsKey(id) && ExpectedCombinedObjectsCompositions[id].Count() == CombinedObjectCompositions[id].Count()))
            {
                // The set object is captured by the queued action and read when a worker runs it.
                HashSet<RevitElement> elements = CombinedObjectCompositions[combineObject];
                _objectExportActions.Add(() =>
                {
                    this.ExportCombinedObject(elements, combineObject);
                });

                // so that we don't try to export this again
                ExpectedCombinedObjectsCompositions.Remove(combineObject);
            }
        }

        /// <summary>
        /// Changes the origin of the passed transform before composing; with scale 0.3048 an origin
        /// of (10,0,0) becomes (3.048,0,0) and is then multiplied onto the current top.
        /// </summary>
        private void PushTransform(Transform transform)
        {
            // We have to multiply these scales
            transform.Origin = transform.Origin * Revit2MaxScaleFactor;
            mTransformStack.Push(mTransformStack.Peek().Multiply(transform));
        }

        /// <summary>
        /// Opens an instance scope with its own transform, mesh flag, id and skip entry;
        /// OnInstanceEnd pops all four.
        /// </summary>
        public RenderNodeAction OnInstanceBegin(InstanceNode node)
        {
            PushTransform(node.GetTransform());
            mHasMesh.Push(false);

            int sessionId = node.GetSymbolIdShim().IntegerValue;

            // Outside the section box each instance gets a unique id, so its meshes are never
            // shared with in-box instances of the same symbol.
            if (!mInSectionBox)
                sessionId = ++mCollisionId;

            // Peeks the stair flag of the enclosing element; this relies on OnElementBegin having
            // pushed it for the current element.
            if (mIfStair.Peek())
                mStairComponentList.Add(sessionId);

            // Host instances use "-1" as the document part, e.g. "[-1,345]" for symbol 345, so
            // instances of one symbol share an id and their meshes.
            string id = string.Format("[{0},{1}]", mIfLinkDoc.Count() == 0 ? "-1" : mDocInstanceStack.Peek().guid.ToString(), sessionId);
            mGeometryIdStack.Push(id);
            // A repeated symbol with unmodified geometry is marked skip: its meshes are not
            // collected again and OnInstanceEnd links the existing geometry instead.
            if ((!mIfGeomModified.Peek()) && mInstanceList.Contains(id))
            {
                mSkipActionStack.Push(true);
            }
            else
            {
                mSkipActionStack.Push(false);
            }

            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// Closes the instance scope and attaches the instance geometry, with its accumulated
        /// transform, to the enclosing element.
        /// </summary>
        public void OnInstanceEnd(InstanceNode node)
        {
            RevitGeometry revitInstance = new RevitGeometry
            {
                id = mGeometryIdStack.Pop(),
                name = mCurElementStack.Peek().name,
                transform = mTransformStack.Pop()
            };

            bool skip = mSkipActionStack.Pop();
            bool hasMeshGeo = mHasMesh.Pop();
            // First sighting with meshes: the id is recorded for reuse, except under modified
            // geometry, whose meshes are specific to this element.
            if (hasMeshGeo && (!skip))
            {
                mCurElementStack.Peek().geometries.Add(revitInstance);
                if (!mIfGeomModified.Peek())
                {
                    mInstanceList.Add(revitInstance.id);
                }
            }

            // A skipped instance still gets a geometry entry, pointing at the meshes collected for
            // the earlier instance with the same id.
            if (skip)
            {
                mCurElementStack.Peek().geometries.Add(revitInstance);
            }

            RevitElement revitElement = mCurElementStack.Peek();

            // In material modes the element is added to a group keyed by the material name alone,
            // for each material recorded for it so far.
            if (_options.CombineMode == Config.CombineOption.ByMaterial ||
                    _options.CombineMode == Config.CombineOption.ByCategoryMaterial ||
                    _options.CombineMode == Config.CombineOption.ByFamilyMaterial)
            {
                if (revitElement != null && _geometryMaterials.ContainsKey(revitElement.id))
                {
                    foreach (string material in _geometryMaterials[revitElement.id])
                    {
                        UpdateCombinedObjectDefinition(material, revitElement);
                    }
                }
            }
        }

        /// <summary>
        /// Creates one light per call, placed by the current transform stack combined with the node
        /// transform scaled like other positions.
        /// </summary>
        public void OnLight(LightNode node)
        {
            if (!_options.ExportLights)
            {
                return;
            }

            var revitLight = new RevitLight();
            revitLight.name = mCurElementStack.Peek().name;
            // The light refers to the geometry id of the enclosing scope, tying it to that
            // instance or element.
            var referringId = mGeometryIdStack.Peek();
            revitLight.referringName = referringId;

            Transform transform = node.GetTransform();
            transform.Origin = transform.Origin * Revit2MaxScaleFactor;
            revitLight.transform = mTransformStack.Peek().Multiply(transform);

            // Asset properties are extracted and queued only for the first light seen with a given
            // referring id; later lights reuse the stored asset.
            if (!LightAssets.ContainsKey(referringId))
            {
                revitLight.asset = node.GetAssetShim();
                foreach (var pLightAsset in ExtractAssetProps(revitLight.asset, referringId, true))
                {
                    _bridge.QueueAsset(pLightAsset);
                }
                LightAssets[referringId] = revitLight.asset;
            }

            Util.Log(string.Format("Found light - {0}", revitLight.name));

            var pLight = Util.IEDB_CreateLight(revitLight.name, revitLight.referringName, Util.ConvertMatrix(revitLight.transform));

            _bridge.QueueLight(pLight);
        }

        /// <summary>
        /// Links under a skipped scope are not entered; otherwise the link transform and a new
        /// document entry with its own Guid are pushed.
        /// </summary>
        public RenderNodeAction OnLinkBegin(LinkNode node)
        {
            // Use node's TransformProceed for Revit Link instance in order
            // to work with Shared Coordinate System.
            if (mSkipActionStack.Peek())
            {
                return RenderNodeAction.Skip;
            }

            PushTransform(node.GetTransform());
            mDocInstanceStack.Push(new RevitDocumentInstance
            {
                guid = Guid.NewGuid(),
                document = node.GetDocument()
            });

            mIfLinkDoc.Push(true);

            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// Checks the same skip flag as OnLinkBegin, so it pops only when the begin call pushed.
        /// </summary>
        public void OnLinkEnd(LinkNode node)
        {
            if (mSkipActionStack.Peek())
            {
                return;
            }

            mTransformStack.Pop();
            mDocInstanceStack.Pop();
            mIfLinkDoc.Pop();
        }

        /// <summary>
        /// Material names become the key into Materials and the group names in material modes;
        /// invalid ids map to "Generic", unresolved ids to their id string.
        /// </summary>
        public void OnMaterial(MaterialNode node)
        {
            ElementId materialId = node.MaterialId;
            if (materialId == ElementId.InvalidElementId)
            {
                mCurMatId = "Generic";
            }
            else
            {
                Element element = mDocInstanceStack.Peek().document.GetElement(materialId);
                if (element == null)
                {
                    mCurMatId = materialId.ToString();
                }
                else
                {
                    mCurMatId = element.Name;
                }
            }

            // An element with an empty name also falls back to "Generic".
            if (string.IsNullOrEmpty(mCurMatId))
            {
                mCurMatId = "Generic"; // get rid of empty material issue
            }

            // The first sighting of a name defines its appearance; later materials with the same
            // name reuse it.
            if (mSkipActionStack.Peek() || Materials.ContainsKey(mCurMatId))
            {
                return;
            }

            var revitMaterial = new RevitMaterial();
            revitMaterial.name = mCurMatId;
            // An appearance override, when present, takes precedence over the material's own
            // appearance.
            if (node.HasOverriddenAppearance)
            {
                revitMaterial.asset = node.GetAppearanceOverrideShim();
            }
            else
            {
                revitMaterial.asset = node.GetAppearanceShim();
            }
            revitMaterial.color = node.Color;
            revitMaterial.glossiness = node.Glossiness;
            revitMaterial.transparency = (float)node.Transparency;

            Materials[mCurMatId] = revitMaterial;
        }

        /// <summary>
        /// True when the material, the element's category or its family type is in the respective
        /// set; a null set counts as no match.
        /// </summary>
        private bool IsBlackListedGeometry(RevitElement currentElement, string currentMaterial)
        {
            if(_options.BlackList == null) return false;

            return (_options.BlackList.Materials?.Contains(currentMaterial) ?? false)
                || (_options.BlackList.Categories?.Contains(currentElement?.category) ?? false)
                || (_options.BlackList.FamilyTypes?.Contains(currentElement?.familyType) ?? false);
        }

        /// <summary>
        /// Records that the element used the current material; the set keeps each name once per
        /// element.
        /// </summary>
        private void UpdateElementMaterialUsage(RevitElement element)
        {
            if(element == null) return;
            if (!_geometryMaterials.ContainsKey(element.id)) {
                _geometryMaterials[element.id] = new HashSet<string>();
            }

            _geometryMaterials[element.id].Add(mCurMatId);
        }

        /// <summary>
        /// Marks being inside a face so OnPolymesh does not record material usage a second time in
        /// ByMaterial mode.
        /// </summary>
        public RenderNodeAction OnFaceBegin(FaceNode node)
        {
            _isInFace = true;
            // The node is disposed right away; nothing from it is read afterwards.
            node.Dispose();

            RevitElement currentElement = mCurElementStack.Peek();
            // Marks the element as having geometry even when the face is skipped below, which
            // keeps it visible to GetCategories and GetFamilies.
            currentElement.hasGeometry = true;


            if (_options.CombineMode == Config.CombineOption.ByMaterial ||
                _options.CombineMode == Config.CombineOption.ByCategoryMaterial ||
                _options.CombineMode == Config.CombineOption.ByFamilyMaterial)
            {
                UpdateElementMaterialUsage(currentElement);
            }

            // Skipping here stops Revit from delivering the face's polymesh.
            if (mSkipActionStack.Peek() || !_options.ExportGeometry || IsBlackListedGeometry(currentElement, mCurMatId))
            {
                return RenderNodeAction.Skip;
            }
            return RenderNodeAction.Proceed;
        }

        bool _isInFace;
        public void OnFaceEnd(FaceNode node)
        {
            _isInFace = false;
        }

        /// <summary>
        /// Converts one polymesh into a RevitMesh tagged with the current scope id and material and
        /// appends it to Meshes.
        /// </summary>
        public void OnPolymesh(PolymeshTopology node)
        {
            RevitElement currentElement = mCurElementStack.Peek();
            currentElement.hasGeometry = true;

            // Evaluates as: ByMaterial records usage only outside a face (OnFaceBegin already did
            // it), while the two paired modes record it on every polymesh.
            if ((!_isInFace && _options.CombineMode == Config.CombineOption.ByMaterial) ||
                _options.CombineMode == Config.CombineOption.ByCategoryMaterial ||
                _options.CombineMode == Config.CombineOption.ByFamilyMaterial)
            {
                UpdateElementMaterialUsage(currentElement);
            }

            if (mSkipActionStack.Peek() || !_options.ExportGeometry || IsBlackListedGeometry(currentElement, mCurMatId))
            {
                node.Dispose();
                return;
            }

            // Material
            if (!_exportedMaterials.Contains(mCurMatId))
            {
                RevitMaterial revitMaterial = Materials[mCurMatId];
                Util.Log("Found material - " + revitMaterial.name);

                ExportMaterial(revitMaterial);

                _exportedMaterials.Add(mCurMatId);
            }

            int triangleNum = node.NumberOfFacets;
            // Three vertex indices per triangle; triangle i occupies slots 3i to 3i+2.
            int[] triangleArr = new int[triangleNum * 3];
            var topology = node.GetFacets();
            for (int pIdx = 0; pIdx < triangleNum; ++pIdx)
            {
                triangleArr[pIdx * 3] = topology[pIdx].V1;
                triangleArr[pIdx * 3 + 1] = topology[pIdx].V2;
                triangleArr[pIdx * 3 + 2] = topology[pIdx].V3;
            }

            int vertexNum = node.NumberOfPoints;
            double[] vertexArr = new double[vertexNum * 3];
            var points = node.GetPoints();
            for (int pIdx = 0; pIdx < vertexNum; ++pIdx)
            {
                var point = points[pIdx];
                // Vertices are scaled here, so every later consumer receives scaled coordinates.
                vertexArr[pIdx * 3] = point.X * Revit2MaxScaleFactor;
                vertexArr[pIdx * 3 + 1] = point.Y * Revit2MaxScaleFactor;
                vertexArr[pIdx * 3 + 2] = point.Z * Revit2MaxScaleFactor;
            }

            int normalNum = node.NumberOfNormals;
            float[] normalArr = new float[normalNum * 3];
            var normals = node.GetNormals();
            for (int pIdx = 0; pIdx < normalNum; ++pIdx)
            {
                var normal = normals[pIdx];
                normalArr[pIdx * 3] = (float)normal.X;
                normalArr[pIdx * 3 + 1] = (float)normal.Y;
                normalArr[pIdx * 3 + 2] = (float)normal.Z;
            }

            // One normal index per triangle corner, whatever the normal count.
            int[] normalFaceIndexArray = new int[triangleNum * 3];
            var distributionOfNormals = node.DistributionOfNormals;
            switch (distributionOfNormals)
            {
                // Per-point normals share the vertex indices of each corner.
                case DistributionOfNormals.AtEachPoint:
                    for (int i = 0; i < triangleNum; i++)
                    {
                        PolymeshFacet polymeshFacet = topology[i];
                        normalFaceIndexArray[i * 3] = polymeshFacet.V1;
                        normalFaceIndexArray[i * 3 + 1] = polymeshFacet.V2;
                        normalFaceIndexArray[i * 3 + 2] = polymeshFacet.V3;
                    }
                    break;
                // One normal per facet: triangle 2 gets normal indices 2, 2, 2.
                case DistributionOfNormals.OnePerFace:
                    for (int i = 0; i < triangleNum; i++)
                    {
                        normalFaceIndexArray[i * 3] = i;
                        normalFaceIndexArray[i * 3 + 1] = i;
                        normalFaceIndexArray[i * 3 + 2] = i;
                    }
                    break;
                case DistributionOfNormals.Uniform:
                // A single normal for the mesh: every corner points at normal 0.
                default:
                    for (int i = 0; i < triangleNum; i++)
                    {
                        normalFaceIndexArray[i * 3] = 0;
                        normalFaceIndexArray[i * 3 + 1] = 0;
                        normalFaceIndexArray[i * 3 + 2] = 0;
                    }
                    break;
            }

            int uvNum = node.NumberOfUVs;
            // UVs are indexed like vertices, so the triangle array serves as the UV face index.
            int[] uvFaceIndexArray = triangleArr;
            // Sized for the larger count so either branch below fits.
            float[] uvArr = new float[Math.Max(uvNum, vertexNum) * 2];
            var uvs = node.GetUVs();
            // When UVs are not one per vertex, planar UVs are built from each point's X and Y
            // instead.
            if (uvNum == vertexNum)
            {
                for (int pIdx = 0; pIdx < uvNum; ++pIdx)
                {
                    var uv = uvs[pIdx];
                    uvArr[pIdx * 2] = (float)uv.U * Revit2MaxScaleFactor;
                    uvArr[pIdx * 2 + 1] = (float)uv.V * Revit2MaxScaleFactor;
                }
            }
            else
            {
                for (int pIdx = 0; pIdx < vertexNum; ++pIdx)
                {
                    var p = points[pIdx];
                    uvArr[pIdx * 2] = (float)p.X * Revit2MaxScaleFactor;
                    uvArr[pIdx * 2 + 1] = (float)p.Y * Revit2MaxScaleFactor;
                }
            }

            var revitMesh = new RevitMesh(
                mGeometryIdStack.Peek(), mCurMatId, triangleArr, vertexArr, normalFaceIndexArray, uvArr, uvFaceIndexArray, normalArr);

            // Replaces the top flag, not pushes, so the enclosing scope learns it produced a mesh.
            if (!mHasMesh.Peek())
            {
                mHasMesh.Pop();
                mHasMesh.Push(true);
            }

            Meshes.Add(revitMesh);

            node.Dispose();
        }

        /// <summary>
        /// Builds one RPC handle placed by the current transform, with the element's properties and
        /// the RPC asset properties as parameters.
        /// </summary>
        public void OnRPC(RPCNode node)
        {
            if (!_options.ExportRPCs)
            {
                node.Dispose();
                return;
            }

            var revitRPC = new RevitRPC();
            revitRPC.name = mCurElementStack.Peek().name;
            // The referring name is the element's scope id, not the id of an enclosing instance.
            revitRPC.referringName = mCurElementStack.Peek().id;
            revitRPC.asset = node.GetAssetShim();

            Transform transform = node.GetTransform();
            transform.Origin = transform.Origin * Revit2MaxScaleFactor;
            revitRPC.transform = mTransformStack.Peek().Multiply(transform);
            revitRPC.properties = mCurElementStack.Peek().properties;
            Util.Log(string.Format("Found RPC - {0}", revitRPC.name));

            IntPtr pRpc = Util.IEDB_CreateRPC(revitRPC.name, revitRPC.referringName, Util.ConvertMatrix(revitRPC.transform));

            string bimParamBuffer = string.Empty;
            // The element's own properties always go into the BIM buffer; asset properties are
            // added only when BIM export is on.
            foreach (var property in revitRPC.properties)
            {
                bimParamBuffer += Util.FormatParameter(property.name, property.value);
            }

            foreach (AssetPropertyExtractor.RevitAsset rpcAsset in new AssetPropertyExtractor(revitRPC.asset, revitRPC.name))
            {
                foreach (AssetPropertyExtractor.Property property in rpcAsset.properties)
                {
                    string propKey = property.name;
                    string propValue = property.value;
                    // RPCTypeId is sent as the type id; every other property is sent as a
                    // "key:value" parameter.
                    if (propKey.Equals("RPCTypeId"))
                    {
                        Util.IEDB_RPC_SetTypeId(pRpc, propValue);
                    }
                    else
                    {
                       Util.IEDB_RPC_AddParam(pRpc, string.Format("{0}:{1}", propKey, propValue));
                    }

                    if (_options.ExportBIM)
                    {
                        bimParamBuffer += Util.FormatParameter(propKey, propValue);
                    }
                }
            }
            Util.IEDB_RPC_AddParamBuffer(pRpc, bimParamBuffer);

            _bridge.QueueRPC(pRpc);

            node.Dispose();
        }

        /// <summary>
        /// Every view the walk reports can yield a camera, but only the view matching
        /// Config.ImportViewId is walked further.
        /// </summary>
        public RenderNodeAction OnViewBegin(ViewNode node)
        {
            View3D view = mDocInstanceStack.Peek().document.GetElement(node.ViewId) as View3D;
            if (_options.ExportCameras)
            {

                var cameraInfo = node.GetCameraInfo();
                var revitView = new RevitView();
                revitView.name = $"{view.GetCategorySafe()?.Name}: {view.Name}";
                revitView.isPespective = cameraInfo.IsPespective ? 1 : 0;
                revitView.targetDist = (float)cameraInfo.TargetDistance * Revit2MaxScaleFactor;
                revitView.nearDist = (float)cameraInfo.NearDistance * Revit2MaxScaleFactor;
                revitView.farDist = (float)cameraInfo.FarDistance * Revit2MaxScaleFactor;
                if (1 == revitView.isPespective)
                {
                    // Field of view in radians from the horizontal extent and target distance:
                    // extent 10 and distance 10 give 2·atan(0.5), about 0.927.
                    revitView.fov = (float)System.Math.Atan(0.5 * cameraInfo.HorizontalExtent / cameraInfo.TargetDistance) * 2;
                }
                else
                {
                    // Orthographic views aim at the far distance, shortened by the near distance
                    // when that is negative.
                    revitView.targetDist = revitView.farDist;

                    if (0.0 > cameraInfo.NearDistance)
                        revitView.targetDist -= revitView.nearDist;
                }

                XYZ right = view.RightDirection;
                XYZ up = view.UpDirection;
                XYZ viewDir = view.ViewDirection;
                XYZ origin = view.Origin;
                // Row-wise basis of right, up and view direction followed by the scaled origin,
                // twelve floats in all.
                float[] viewTrans = new float[]
                {
                    (float)right.X, (float)right.Y, (float)right.Z,
                    (float)up.X, (float)up.Y, (float)up.Z,
                    (float)viewDir.X, (float)viewDir.Y, (float)viewDir.Z,
                    (float)origin.X * Revit2MaxScaleFactor, (float)origin.Y * Revit2MaxScaleFactor, (float)origin.Z * Revit2MaxScaleFactor
                };

                revitView.transform = viewTrans;

                IntPtr pCam = Util.IEDB_CreateCamera(revitView.name, revitView.transform);
                Util.IEDB_Camera_SetProps(pCam, revitView.isPespective, revitView.targetDist,
                    revitView.nearDist, revitView.farDist, revitView.fov);

                Util.Log("Found camera " + revitView.name);

                _bridge.QueueCamera(pCam);
            }

            // Other views are skipped after their camera is recorded, so their elements are not
            // visited.
            if (!Config.ImportViewId.Equals(node.ViewId))
            {
                node.Dispose();
                return RenderNodeAction.Skip;
            }

            // only export an editable view
            if (!_options.ImportFullScene)
            {
                // The section box is read only when not importing the full scene, and is active
                // only when the view has one and it is enabled.
                mSectionBox = view.GetSectionBox();
                if (null != mSectionBox)
                {
                    mSectionBoxEnabled = view.IsSectionBoxActive;
                }
            }

            node.LevelOfDetail = _options.DetailLevel;

            node.Dispose();
            return RenderNodeAction.Proceed;
        }

        /// <summary>
        /// Ends the export view; in AsOneObject mode every recorded element is written as one
        /// object named after the Revit file.
        /// </summary>
        public void OnViewEnd(ElementId elementId)
        {
            if (!Config.ImportViewId.Equals(elementId))
                return;

            if (_options.CombineMode == Config.CombineOption.AsOneObject)
            {
                this.ExportCombinedObject(mElementDict.Values, Path.GetFileName(Config.RevitFileName));
            }
        }
        #endregion

        #region Private Helper Methods

        /// <summary>
        /// Writes an element's meshes into one sub-geometry on pGeometry; with several geometries
        /// the meshes are baked with their own transforms under the element id, with one they stay
        /// local and the geometry transform places them.
        /// </summary>
        private void FillGeometryData(IntPtr pGeometry, RevitElement element, out IntPtr meshData)
        {
            meshData = IntPtr.Zero;
            if (!element.geometries.Any())
                return;

            // A single geometry keeps its own id and transform so other elements sharing that id
            // can reference it.
            bool separateTransform = element.geometries.Count() != 1;

            RevitGeometry subGeometry = element.geometries.First();

            if (separateTransform)
            {
                subGeometry = new RevitGeometry
                {
                    id = element.id,
                    name = element.name,
                    transform = Transform.Identity
                };
            }

            string referringId = subGeometry.id;
            // When this id was already filled, only a reference is appended, using the stored
            // offset; meshData stays zero.
            if (_exportedInstances.TryGetValue(referringId, out double[] offset))
            {
                Transform offsetTrans = Transform.Identity;
                offsetTrans.Origin -= new XYZ(offset[0], offset[1], offset[2]);
                Util.IEDB_AppendSubGeometry(pGeometry, referringId, subGeometry.name, "", Util.ConvertMatrix(subGeometry.transform.Multiply(offsetTrans)));

                return;
            }


            var meshes = new List<RevitMesh>();
            foreach (RevitGeometry geometry in element.geometries)
            {
                // Transform the mesh if needed
                foreach (RevitMesh mesh in Meshes.Where(m => m.GeoId == geometry.id))
                {
                    // A negative determinant means the transform mirrors, so face winding is
                    // flipped to keep normals facing out.
                    var flipFace = geometry.transform != null && geometry.transform.Determinant < 0;
                    var trans = separateTransform ? geometry.transform : Transform.Identity;
                    var transformedMesh = Util.TransformMesh(mesh, trans, flipFace);

                    if (separateTransform)
                        transformedMesh.GeoId = subGeometry.id;

                    meshes.Add(transformedMesh);
                }
            }

            // Geometries without matching meshes leave meshData zero and add nothing.
            if (!meshes.Any()) return;

            meshData = Util.IEDB_CreateMeshData(referringId);

            // convert to float
            GeometryCoordinate coordinate = GeometryCoordinate.AjustCoordinate(meshes);

            foreach (RevitMesh aggregateData in meshes)
            {
                Util.IEDB_AppendMeshData(
                    meshData, Util.ToFloatArray(aggregateData.VertexArray, aggregateData.NumberOfPoints, coordinate.origin_offset),
                    aggregateData.NumberOfPoints, aggregateData.FaceIdxArray, aggregateData.NumberOfFacet,
                    aggregateData.NormalArray, aggregateData.NumberOfNormals, aggregateData.NormalFaceIndex,
                    aggregateData.UvArray, aggregateData.NumberOfUVs, aggregateData.UvFaceIndex, aggregateData.MatId);
            }

            Util.IEDB_AppendSubGeometry(pGeometry, referringId, subGeometry.name, "", Util.ConvertMatrix(subGeometry.transform.Multiply(coordinate.offset_trans)));

            // Recording the offset marks the id as exported; later elements sharing it take the
            // reference branch above.
            _exportedInstances[referringId] = coordinate.origin_offset;
        }

        /// <summary>
        /// Queues material assets: the full appearance when material import is on, otherwise one
        /// diffuse asset from the display color.
        /// </summary>
        private void ExportMaterial(RevitMaterial material)
        {
            bool importMaterial = (Config.RevitImportOption.importMaterial == 1);
            IList<IntPtr> pMaterials = null;
            if (importMaterial)
            {
                pMaterials = ExtractAssetProps(material.asset, material.name, false);
            }
            else
            {
                pMaterials = new List<IntPtr>();
                Autodesk.Revit.DB.Color revitColor = material.color;
                // An invalid color yields no asset, so nothing is queued for this material.
                if (revitColor.IsValid)
                {
                    var revitMaterial = Util.IEDB_CreateAsset(material.name);
                    // Color channels 0 to 255 are scaled to 0 to 1, so 128 becomes about 0.502.
                    float[] diffuse = new float[3] { revitColor.Red / 255.0f, revitColor.Green / 255.0f, revitColor.Blue / 255.0f };
                    Util.IEDB_SetAsset_Diffuse(revitMaterial, diffuse, material.glossiness, material.transparency);
                    pMaterials.Add(revitMaterial);
                }
            }

            foreach (var pMaterial in pMaterials)
            {
                _bridge.QueueAsset(pMaterial);
            }
        }

        /// <summary>
        /// Converts an appearance asset and its connected sub-assets into handles; on an exception
        /// the handles built so far are still returned.
        /// </summary>
        private IList<IntPtr> ExtractAssetProps(AssetWrapper assetWrapper, string assetName, bool isLight)
        {
            List<IntPtr> assets = new List<IntPtr>();

            try
            {
                // if light, export IES binary data to file.
                string iesFilePath = string.Empty;
                if (isLight)
                {
                    // export IES data to file
                    iesFilePath = this.ExtractCachedIesFile(assetWrapper);
                }

                // export asset props.
                foreach (AssetPropertyExtractor.RevitAsset revitAsset in new AssetPropertyExtractor(assetWrapper, assetName))
                {
                    var pAsset = Util.IEDB_CreateAsset(revitAsset.name);
                    foreach (AssetPropertyExtractor.Property property in revitAsset.properties)
                    {
                        string propName = property.name;
                        string propValue = property.value;

                        // Light profile names are replaced by the path of the extracted file, or
                        // by an empty string when nothing was written.
                        if (isLight && propName.Equals("lightProfileFileName"))
                        {
                            // update file path to external one.
                            propValue = iesFilePath;
                        }
                        Util.IEDB_Asset_AddProperty(pAsset, propName, propValue, property.isConnected, property.connectedAssetId);
                    }
                    assets.Add(pAsset);

                    // Set after the properties are added.
                    Util.IEDB_SetAsset_DefinitionID(pAsset, revitAsset.definitionId, revitAsset.isModified);
                }
            }
            catch (System.Exception e)
            {
                Util.Log("Caught exception when parsing asset: " + assetName + " ");
                Util.LogException(e);
            }
            return assets;
        }

        /// <summary>
        /// Returns a path to the light's IES profile, writing the cached profile text to the IES
        /// folder on first use and reusing an existing file afterwards.
        /// </summary>
        private string ExtractCachedIesFile(AssetWrapper lightAssetWrapper)
        {
            // found encoded ies data from component
            string iesFileName = lightAssetWrapper.FindByName("lightProfileFileName")?.GetValueAsString();

            if (string.IsNullOrEmpty(iesFileName))
            {
                return string.Empty;
            }

            string fullFilePath = Path.Combine(_options.IesFolder, iesFileName);

            // A file already present is returned as is, even if it was not written by this export.
            if (File.Exists(fullFilePath)) // no need to extract anymore
            {
                return fullFilePath;
            }

            string cachedIesDataUnicodeStr = lightAssetWrapper.FindByName("lightProfileCacheData")?.GetValueAsString();
            if (string.IsNullOrEmpty(cachedIesDataUnicodeStr))
            {
                return string.Empty;
            }

            // Names that resolve outside the IES folder return an empty path and write nothing.
            if (!IsPathInsideFolder(_options.IesFolder, fullFilePath))
            {
                Util.Log("Ignoring IES file name outside of the IES folder: " + iesFileName);
                return string.Empty;
            }

            using (FileStream fs = new FileStream(fullFilePath, FileMode.Create))
            {
                // A non-empty string encodes to at least two bytes, so reading the last byte
                // cannot go out of range.
                byte[] array = Encoding.Unicode.GetBytes(cachedIesDataUnicodeStr);
                var trimmedLast = array[array.Length - 1];
                // Last element of IES file is empty-line character.
                if (0 == trimmedLast || 0x1A == trimmedLast)
                {
                    fs.Write(array, 0, array.Length - 1);
                }
                else
                {
                    fs.Write(array, 0, array.Length);
                }
                fs.Flush();
            }

            return fullFilePath;
        }

        /// <summary>
        /// Resolves both paths and compares case-insensitively; the trailing separator keeps a
        /// folder "C:\ies" from matching "C:\ies2\a.ies".
        /// </summary>
        private static bool IsPathInsideFolder(string folder, string path)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the BIM parameter text: fixed properties first, then instance parameters, then
        /// type parameters whose names are not yet present.
        /// </summary>
        public static string ExtractElementMetadata(RevitElement element)
        {
            if (element == null) return string.Empty;

            var metadataBuffer = new StringBuilder();

            // these should appear first
            foreach (Property property in element.properties)
            {
                metadataBuffer.Append(Util.FormatParameter(property.name, property.value));
            }

            // Names are compared upper-cased, so "Width" and "WIDTH" count as one; the fixed
            // properties above are not added to this set.
            var paramNameExisting = new HashSet<string>();
            foreach (Parameter instanceProperty in element.instanceProps)
            {
                // Parameters without a definition have no name and are left out.
                if (instanceProperty.Definition == null) continue;

                string pName = instanceProperty.Definition.Name;
                if (paramNameExisting.Contains(pName.ToUpper()))
                {
                    continue;
                }

                {
                    string pValue = Util.GetParameterValue(instanceProperty);
                    metadataBuffer.Append(Util.FormatParameter(pName, pValue));

                    paramNameExisting.Add(pName.ToUpper());
                }
            }

            // and these last so they don't override properities
            foreach (Parameter typeProperty in element.typeProps)
            {
                if (typeProperty.Definition == null) continue;

                string pName = typeProperty.Definition.Name;
                if (paramNameExisting.Contains(pName.ToUpper()))
                {
                    continue;
                }

                {
                    string pValue = Util.GetParameterValue(typeProperty);
                    metadataBuffer.Append(Util.FormatParameter(pName, pValue));

                    paramNameExisting.Add(pName.ToUpper());
                }
            }
            return metadataBuffer.ToString();
        }
        #endregion
    }
}
