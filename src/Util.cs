/*
 * Shared helpers: stderr logging, Revit model helpers and the builder for records sent to 3ds Max.
 * The model helpers reload linked files, run transactions, test section-box inclusion, transform
 * meshes, convert matrices and arrays, and turn parameters into text. CreateRecord keeps a Record
 * alive behind a GCHandle and returns its IntPtr, and AddFields appends "key=value" fields to it.
 * TakeRecord, which MaxBridge calls when it queues the record, frees that handle. The IEDB_
 * functions only fix each record's kind and keys. A record travels as its kind and fields, each
 * passed through Escape and joined by tabs, and MaxBridge applies Unescape to the answers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Autodesk.Revit.DB;

namespace RevitConverter
{
    internal static class Util
    {
        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error give the reason when this returns false.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool TerminateProcess(IntPtr hProcess, uint uExitCode);

        public static void Log(string message)
        {
            // Each line is stamped with the local time of day, to the millisecond.
            Console.Error.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] {message}");
        }

        public static void LogError(Config.Message error)
        {
            Log("Error: " + error);
            // Besides logging, this sends an error record to 3ds Max, which QueueError drops when
            // the queue is not running.
            MaxBridge.Instance.QueueError(error);
        }

        public static void LogException(Exception e)
        {
            Log(e.ToString());
        }

        public static void ReloadLinkedFile(Document document)
        {
            foreach (RevitLinkType linkType in new FilteredElementCollector(document).OfClass(typeof(RevitLinkType)))
            {
                ModelPath modelPath = linkType.GetExternalFileReference().GetAbsolutePath();
                string linkFileName = ModelPathUtils.ConvertModelPathToUserVisiblePath(modelPath);
                // A link whose file is missing is logged and skipped. Every other link is reloaded
                // with a default WorksetConfiguration, and its result is logged by enum name.
                if (!File.Exists(linkFileName))
                {
                    Log("Linked file not found: " + linkFileName);
                    continue;
                }

                LinkLoadResultTypeWrapper result = linkType.LoadFromShim(modelPath, new WorksetConfiguration());
                Log($"Reload linked file {linkFileName}: {result}");
            }
        }

        /// <summary>
        /// If the action throws, Commit is skipped and the exception leaves through the using
        /// block, which disposes the uncommitted transaction.
        /// </summary>
        public static void RunAsTransaction(string name, Document document, Action action)
        {
            using (Transaction transaction = new Transaction(document))
            {
                transaction.Start(name);
                action();
                transaction.Commit();
            }
        }

        /// <summary>
        /// True when the box lies wholly inside the section box
        /// </summary>
        public static bool TestInclusion(BoundingBoxXYZ box, BoundingBoxXYZ sectionBox)
        {
            // A missing box on either side counts as inside, so elements without a box, or a view
            // without a section box, always pass.
            if (box == null || sectionBox == null)
                return true;

            // The section box's Min and Max are in its own frame, so the corners are first mapped
            // through the inverse of its Transform.
            Transform toSectionBox = sectionBox.Transform.Inverse;
            // Bit 0 of the corner number picks X, bit 1 picks Y and bit 2 picks Z. For example,
            // corner 5 (binary 101) is (Max.X, Min.Y, Max.Z). The loop stops at the first outside
            // corner. A corner lying on a face counts as inside.
            for (int corner = 0; corner < 8; ++corner)
            {
                XYZ point = toSectionBox.OfPoint(new XYZ(
                    (corner & 1) == 0 ? box.Min.X : box.Max.X,
                    (corner & 2) == 0 ? box.Min.Y : box.Max.Y,
                    (corner & 4) == 0 ? box.Min.Z : box.Max.Z));
                if (point.X < sectionBox.Min.X || point.Y < sectionBox.Min.Y || point.Z < sectionBox.Min.Z ||
                    point.X > sectionBox.Max.X || point.Y > sectionBox.Max.Y || point.Z > sectionBox.Max.Z)
                    return false;
            }
            return true;
        }

        public static RevitMesh TransformMesh(RevitMesh mesh, Transform transform, bool flipFace)
        {
            var result = new RevitMesh(mesh);
            double[] vertices = result.VertexArray;
            // VertexArray holds x, y, z per point, and only the first NumberOfPoints triples are
            // transformed.
            for (int i = 0; i < result.NumberOfPoints; ++i)
            {
                XYZ point = transform.OfPoint(new XYZ(vertices[i * 3], vertices[i * 3 + 1], vertices[i * 3 + 2]));
                vertices[i * 3] = point.X;
                vertices[i * 3 + 1] = point.Y;
                vertices[i * 3 + 2] = point.Z;
            }

            float[] normals = result.NormalArray;
            for (int i = 0; i < result.NumberOfNormals; ++i)
            {
                // OfVector applies rotation and scale but not the origin, so normals are not
                // moved. They are also not renormalised, so a scaling transform leaves them
                // scaled.
                XYZ normal = transform.OfVector(new XYZ(normals[i * 3], normals[i * 3 + 1], normals[i * 3 + 2]));
                normals[i * 3] = (float)normal.X;
                normals[i * 3 + 1] = (float)normal.Y;
                normals[i * 3 + 2] = (float)normal.Z;
            }

            // A mirroring transform turns the faces inside out
            if (flipFace)
            {
                // The second and third index of each triangle are swapped in all three index
                // arrays, so vertex, normal and UV corners stay matched. For example, (0,1,2)
                // becomes (0,2,1). Indices after the last full triple are left alone.
                foreach (int[] indices in new[] { result.FaceIdxArray, result.NormalFaceIndex, result.UvFaceIndex })
                {
                    for (int i = 0; i + 2 < indices.Length; i += 3)
                    {
                        int v2 = indices[i + 1];
                        indices[i + 1] = indices[i + 2];
                        indices[i + 2] = v2;
                    }
                }
            }
            return result;
        }

        public static float[] ConvertMatrix(Transform transform)
        {
            // Twelve floats: BasisX, BasisY and BasisZ in turn, then the Origin. This is the
            // layout written into the "transform" fields of the records.
            return new float[]
            {
                (float)transform.BasisX.X, (float)transform.BasisX.Y, (float)transform.BasisX.Z,
                (float)transform.BasisY.X, (float)transform.BasisY.Y, (float)transform.BasisY.Z,
                (float)transform.BasisZ.X, (float)transform.BasisZ.Y, (float)transform.BasisZ.Z,
                (float)transform.Origin.X, (float)transform.Origin.Y, (float)transform.Origin.Z
            };
        }

        public static float[] ToFloatArray(double[] vertices, int numberOfPoints, double[] offset)
        {
            // The offset is added per axis by i % 3. For example, the point (10,4,2) with offset
            // (-5,-2,-1), as GeometryCoordinate.origin_offset gives, becomes (5,2,1).
            float[] result = new float[numberOfPoints * 3];
            for (int i = 0; i < result.Length; ++i)
            {
                result[i] = (float)(vertices[i] + offset[i % 3]);
            }
            return result;
        }

        public static string FormatParameter(string name, string value)
        {
            // One parameter per line. Once such a buffer is put into a record field, Escape turns
            // its newlines into \n.
            return $"{name}={value}\n";
        }

        public static string GetParameterValue(Parameter parameter)
        {
            switch (parameter.StorageType)
            {
                case StorageType.Integer:
                    // A YesNo integer is written as "yes" or "no". Other integers are written as
                    // invariant digits.
                    if (parameter.Definition.ParameterTypeShim() == ParameterTypeWrapper.Get("YesNo"))
                        return parameter.AsInteger() != 0 ? "yes" : "no";
                    return parameter.AsInteger().ToString(CultureInfo.InvariantCulture);
                case StorageType.Double:
                    // The value as Revit displays it, with the document's units, rather than the
                    // raw double.
                    return parameter.AsValueString();
                case StorageType.String:
                    return parameter.AsString();
                case StorageType.ElementId:
                    return parameter.AsElementId().ToString();
                default:
                    // Any other storage type, such as None, gives an empty string.
                    return string.Empty;
            }
        }

        #region Records sent to 3ds Max

        // A record is built in memory; its IntPtr is a handle that MaxBridge takes when it queues the record

        internal class Record
        {
            public readonly string Kind;
            public readonly List<string> Fields = new List<string>();

            public Record(string kind)
            {
                Kind = kind;
            }

            public override string ToString()
            {
                // The kind and every field are escaped, then joined by tabs. For example, kind
                // "asset" with field "name=a<tab>b" becomes asset<tab>name=a\tb.
                return string.Join("\t", new[] { Kind }.Concat(Fields).Select(Escape));
            }
        }

        public static string Escape(string text)
        {
            // Backslashes must be doubled first, otherwise the backslashes added for tab, newline
            // and carriage return would be doubled again. For example, a\b<newline> becomes
            // a\\b\n.
            return text.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        public static string Unescape(string text)
        {
            var result = new System.Text.StringBuilder();
            for (int i = 0; i < text.Length; ++i)
            {
                char c = text[i];
                if (c == '\\' && i + 1 < text.Length)
                {
                    c = text[++i];
                    // Any other escaped character stands for itself, so \\ gives one backslash. A
                    // lone backslash at the end is kept as it is.
                    c = c == 't' ? '\t' : c == 'n' ? '\n' : c == 'r' ? '\r' : c;
                }
                result.Append(c);
            }
            return result.ToString();
        }

        private static string FormatValue(object value)
        {
            // The order of the cases matters. A string is matched before IEnumerable, otherwise it
            // would be joined character by character with commas. Enums and numbers go through
            // IFormattable under invariant culture, so the decimal point is always '.'. For
            // example, new float[] {1.5f, 2f} gives "1.5,2".
            switch (value)
            {
                case null:
                    return string.Empty;
                case bool flag:
                    return flag ? "1" : "0";
                case string text:
                    return text;
                case IEnumerable list:
                    return string.Join(",", list.Cast<object>().Select(FormatValue));
                case IFormattable number:
                    return number.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }

        internal static IntPtr CreateRecord(string kind, params object[] keyValues)
        {
            // The normal GCHandle keeps the Record alive while only the IntPtr is held. Each
            // handle must reach TakeRecord exactly once, or the Record stays rooted.
            var handle = GCHandle.ToIntPtr(GCHandle.Alloc(new Record(kind)));
            AddFields(handle, keyValues);
            return handle;
        }

        internal static void AddFields(IntPtr handle, params object[] keyValues)
        {
            Record record = (Record)GCHandle.FromIntPtr(handle).Target;
            // Arguments are read as key, value pairs. A trailing key without a value is dropped.
            for (int i = 0; i + 1 < keyValues.Length; i += 2)
            {
                // For example, "near" with 0.5f gives "near=0.5", and a null value gives "near=".
                record.Fields.Add(keyValues[i] + "=" + FormatValue(keyValues[i + 1]));
            }
        }

        internal static Record TakeRecord(IntPtr handle)
        {
            GCHandle gcHandle = GCHandle.FromIntPtr(handle);
            Record record = (Record)gcHandle.Target;
            // After Free, the IntPtr no longer refers to the Record, so AddFields must not be
            // called on it.
            gcHandle.Free();
            return record;
        }

        private static T[] Head<T>(T[] array, int count)
        {
            // Copies at most count items. A shorter array gives all of its items.
            return array.Take(count).ToArray();
        }

        public static IntPtr IEDB_CreateInstance(string instanceId, string name, float[] transform, string referringId, string parentId)
        {
            return CreateRecord("instance", "id", instanceId, "name", name, "transform", transform, "ref", referringId, "parent", parentId);
        }

        public static void IEDB_Instance_AddParamBuffer(IntPtr pInstance, string parameterBuffer)
        {
            AddFields(pInstance, "params", parameterBuffer);
        }

        public static IntPtr IEDB_CreateGeomObject(string geometryId)
        {
            return CreateRecord("geometry", "id", geometryId);
        }

        public static void IEDB_AppendSubGeometry(IntPtr pGeometry, string referringId, string name, string materialName, float[] transform)
        {
            AddFields(pGeometry, "sub", referringId, "subname", name, "submaterial", materialName, "subtransform", transform);
        }

        public static IntPtr IEDB_CreateMeshData(string geometryId)
        {
            return CreateRecord("mesh", "id", geometryId);
        }

        public static void IEDB_AppendMeshData(IntPtr pMeshData,
            float[] vertices, int numberOfPoints, int[] faces, int numberOfFacets,
            float[] normals, int numberOfNormals, int[] normalFaceIndex,
            float[] uvs, int numberOfUVs, int[] uvFaceIndex, string materialId)
        {
            // The counts cut buffers down to the used part: three floats per point or normal,
            // three indices per facet in each index array, and two floats per UV.
            AddFields(pMeshData, "material", materialId,
                "vertices", Head(vertices, numberOfPoints * 3),
                "faces", Head(faces, numberOfFacets * 3),
                "normals", Head(normals, numberOfNormals * 3),
                "normalfaces", Head(normalFaceIndex, numberOfFacets * 3),
                "uvs", Head(uvs, numberOfUVs * 2),
                "uvfaces", Head(uvFaceIndex, numberOfFacets * 3));
        }

        public static IntPtr IEDB_CreateAsset(string name)
        {
            return CreateRecord("asset", "name", name);
        }

        public static void IEDB_SetAsset_Diffuse(IntPtr pAsset, float[] diffuse, float glossiness, float transparency)
        {
            AddFields(pAsset, "diffuse", diffuse, "glossiness", glossiness, "transparency", transparency);
        }

        public static void IEDB_Asset_AddProperty(IntPtr pAsset, string name, string value, int isConnected, string connectedAssetId)
        {
            // Each property becomes "prop.<name>". The connected asset is added as "link.<name>"
            // only when isConnected is non-zero.
            AddFields(pAsset, "prop." + name, value);
            if (isConnected != 0)
            {
                AddFields(pAsset, "link." + name, connectedAssetId);
            }
        }

        public static void IEDB_SetAsset_DefinitionID(IntPtr pAsset, string definitionId, int isModified)
        {
            // isModified is written as its integer text, such as "modified=1".
            AddFields(pAsset, "definition", definitionId, "modified", isModified);
        }

        public static IntPtr IEDB_CreateLight(string name, string referringId, float[] transform)
        {
            return CreateRecord("light", "name", name, "ref", referringId, "transform", transform);
        }

        public static IntPtr IEDB_CreateRPC(string name, string referringId, float[] transform)
        {
            return CreateRecord("rpc", "name", name, "ref", referringId, "transform", transform);
        }

        public static void IEDB_RPC_SetTypeId(IntPtr pRpc, string typeId)
        {
            AddFields(pRpc, "type", typeId);
        }

        public static void IEDB_RPC_AddParam(IntPtr pRpc, string parameter)
        {
            AddFields(pRpc, "param", parameter);
        }

        public static void IEDB_RPC_AddParamBuffer(IntPtr pRpc, string parameterBuffer)
        {
            AddFields(pRpc, "params", parameterBuffer);
        }

        public static IntPtr IEDB_CreateCamera(string name, float[] transform)
        {
            return CreateRecord("camera", "name", name, "transform", transform);
        }

        public static void IEDB_Camera_SetProps(IntPtr pCamera, int isPerspective, float targetDistance, float nearDistance, float farDistance, float fov)
        {
            AddFields(pCamera, "perspective", isPerspective, "target", targetDistance, "near", nearDistance, "far", farDistance, "fov", fov);
        }

        public static IntPtr IEDB_CreateBimData(string instanceId, string metadata)
        {
            return CreateRecord("bim", "instance", instanceId, "data", metadata);
        }

        public static IntPtr IEDB_CreateDayLight(bool isMoonLight)
        {
            // A bool is written as "moon=1" or "moon=0".
            return CreateRecord("daylight", "moon", isMoonLight);
        }

        public static void IEDB_DayLight_SetSunPositioner(IntPtr pDayLight, float intensity, float distance, float northDirection,
            int year, int month, int day, int hour, int minute, bool useDST,
            float timeZone, float longitude, float latitude, float azimuth, float altitude, bool isSunLight)
        {
            // The date and time parts are zero-padded into one "date" field shaped yyyy-MM-dd
            // HH:mm. Bools are written as 1 or 0.
            AddFields(pDayLight, "intensity", intensity, "distance", distance, "north", northDirection,
                "date", $"{year:D4}-{month:D2}-{day:D2} {hour:D2}:{minute:D2}", "dst", useDST,
                "timezone", timeZone, "longitude", longitude, "latitude", latitude,
                "azimuth", azimuth, "altitude", altitude, "sun", isSunLight);
        }

        public static void IEDB_DayLight_SetExposureControl(IntPtr pDayLight, float ev100, float highlights, float midtones,
            float shadows, float saturation, float whiteBalance)
        {
            // Each exposure value is written as invariant number text.
            AddFields(pDayLight, "ev100", ev100, "highlights", highlights, "midtones", midtones,
                "shadows", shadows, "saturation", saturation, "whitebalance", whiteBalance);
        }

        #endregion
    }
}
