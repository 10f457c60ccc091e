/*
 * Carries line-based records to 3ds Max over a local named pipe, one answer line per record.
 * OpenConnection must come first, then StartQueue. StartQueue starts a single sender thread that
 * writes each queued record and reads its answer, so records leave in the order they are added.
 * The Queue methods take over records built by Util and do not wait. Ask adds a question with a
 * TaskCompletionSource and blocks until the sender thread has sent everything ahead of it and
 * stored the answer. CloseConnection drains the queue before disposing the pipe.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;

namespace RevitConverter
{
    /// <summary>
    /// The channel to 3ds Max: a named pipe on which each record is one line, and each record is answered by one line.
    /// Records are sent in order by the queue; a question waits for its answer, and "cancel" answers any record when the user cancelled.
    /// </summary>
    internal class MaxBridge
    {
        /// <summary>
        /// Milliseconds given to Connect. A timeout, like any other failure to connect, is caught
        /// and gives IntPtr.Zero.
        /// </summary>
        private const int ConnectTimeout = 5000;

        /// <summary>
        /// The single shared bridge, reached from Util.LogError as well as from the converter.
        /// </summary>
        public static MaxBridge Instance { get; } = new MaxBridge();

        /// <summary>
        /// Only QueueReportProgress reads this flag. When it is false, progress records are not
        /// built at all.
        /// </summary>
        public bool EnableProgressTracking { get; set; }

        private NamedPipeClientStream _pipe;
        private StreamReader _reader;
        private StreamWriter _writer;
        /// <summary>
        /// Each item pairs a record's text with the completion source that receives its answer. The
        /// completion source is null for records that nobody waits on.
        /// </summary>
        private BlockingCollection<Tuple<string, TaskCompletionSource<string>>> _queue;
        private Thread _sender;

        public IntPtr OpenConnection(string channelName, uint processId)
        {
            try
            {
                _pipe = new NamedPipeClientStream(".", channelName, PipeDirection.InOut);
                _pipe.Connect(ConnectTimeout);
                _reader = new StreamReader(_pipe);
                // AutoFlush pushes each line into the pipe at once, which matters because Send
                // blocks reading the answer right after writing. NewLine fixes the separator to a
                // single "\n".
                _writer = new StreamWriter(_pipe) { AutoFlush = true, NewLine = "\n" };
                // The handle stays owned by _pipe and is only valid until CloseConnection disposes
                // it.
                return _pipe.SafePipeHandle.DangerousGetHandle();
            }
            catch (Exception e)
            {
                Util.Log($"Cannot connect to 3ds Max process {processId} on channel {channelName}: {e.Message}");
                return IntPtr.Zero;
            }
        }

        public void StartQueue()
        {
            _queue = new BlockingCollection<Tuple<string, TaskCompletionSource<string>>>();
            // A single thread keeps the strict order of write, then answer, then the next write.
            _sender = new Thread(() =>
            {
                // Blocks while the queue is empty and ends only after CompleteAdding, once the
                // remaining items are sent.
                foreach (var item in _queue.GetConsumingEnumerable())
                {
                    string answer = Send(item.Item1);
                    // Plain records have no completion source, so their answer is dropped. A
                    // "cancel" answer still sets Config.Cancelled inside Send.
                    item.Item2?.SetResult(answer);
                }
            });
            _sender.Start();
        }

        public void CompleteQueue()
        {
            // Makes CompleteQueue safe to call again, for instance from CloseConnection after an
            // explicit call.
            if (_queue == null)
                return;

            _queue.CompleteAdding();
            // Waits until every queued record has been written and answered, so nothing is still
            // pending when the pipe is disposed.
            _sender.Join();
            _queue = null;
        }

        public void CloseConnection()
        {
            CompleteQueue();
            _pipe?.Dispose();
            _pipe = null;
        }

        private string Send(string line)
        {
            try
            {
                _writer.WriteLine(line);
                // ReadLine gives null at the end of the stream, and that null is passed on like a
                // lost channel.
                string answer = _reader.ReadLine();
                if (answer == "cancel")
                {
                    // The flag is only ever set here, never cleared.
                    Config.Cancelled = true;
                }
                return answer;
            }
            catch (Exception e)
            {
                // Returns null, which Ask treats the same as a "cancel" answer.
                Util.Log("Lost the channel to 3ds Max: " + e.Message);
                return null;
            }
        }

        private void Queue(IntPtr pRecord)
        {
            if (pRecord != IntPtr.Zero)
            {
                // TakeRecord frees the record's handle, so the IntPtr must not be used again once
                // queued. A zero handle is ignored.
                _queue.Add(Tuple.Create(Util.TakeRecord(pRecord).ToString(), (TaskCompletionSource<string>)null));
            }
        }

        // Sends a question after all that is queued, and waits for the answer's fields
        private string[] Ask(IntPtr pQuestion)
        {
            var answer = new TaskCompletionSource<string>();
            _queue.Add(Tuple.Create(Util.TakeRecord(pQuestion).ToString(), answer));
            // Blocks the calling thread until the sender thread reaches this question and reads
            // its answer.
            string line = answer.Task.Result;
            if (line == null || line == "cancel")
                return null;
            // Fields are split on real tabs before unescaping. For example, the line a\tb<tab>c
            // gives "a<tab>b" and "c".
            return line.Split('\t').Select(Util.Unescape).ToArray();
        }

        public void QueueGeometry(IntPtr pMeshData, IntPtr pGeometry)
        {
            // Queues the mesh record ahead of its geometry record, so 3ds Max receives them in
            // that order.
            Queue(pMeshData);
            Queue(pGeometry);
        }

        public void QueueInstance(IntPtr pInstance) => Queue(pInstance);
        public void QueueAsset(IntPtr pAsset) => Queue(pAsset);
        public void QueueLight(IntPtr pLight) => Queue(pLight);
        public void QueueRPC(IntPtr pRpc) => Queue(pRpc);
        public void QueueCamera(IntPtr pCamera) => Queue(pCamera);
        public void QueueBim(IntPtr pBimData) => Queue(pBimData);
        public void QueueDayLight(IntPtr pDayLight) => Queue(pDayLight);

        public void QueueError(Config.Message error)
        {
            // LogError can run before StartQueue or after CompleteQueue. In that case no record is
            // built and the error is only logged.
            if (_queue != null)
            {
                // FormatValue writes the enum through IFormattable, giving its name, such as
                // "Error_ViewNotFound".
                Queue(Util.CreateRecord("error", "message", error));
            }
        }

        public void QueueReportProgressStage(Config.Message stage)
        {
            Queue(Util.CreateRecord("stage", "message", stage));
        }

        public void QueueReportProgress()
        {
            if (EnableProgressTracking)
            {
                Queue(Util.CreateRecord("progress"));
            }
        }

        public bool GetPreImportInfo(bool upgradeNeeded, bool supportedVersion, string fileName, string fileVersion, bool hasMuchRceVersionDelta)
        {
            string[] answer = Ask(Util.CreateRecord("preimport", "upgrade", upgradeNeeded, "supported", supportedVersion,
                "file", fileName, "version", fileVersion, "delta", hasMuchRceVersionDelta));
            // Anything but a first field of "yes" gives false. That includes a cancel, a lost
            // channel or an empty answer.
            return answer != null && answer[0] == "yes";
        }

        public bool GetRceHiveInstallation(string fileName, out string hivePath, out int hiveVersion)
        {
            hivePath = null;
            hiveVersion = 0;
            string[] answer = Ask(Util.CreateRecord("hive", "file", fileName));
            // Needs a non-empty path and a second field. hivePath is set before parsing, so an
            // unparsable version such as "x" returns false with hivePath already filled.
            if (answer == null || answer.Length < 2 || string.IsNullOrEmpty(answer[0]))
                return false;

            hivePath = answer[0];
            return int.TryParse(answer[1], out hiveVersion);
        }

        public Config.ImportOption GetUserImportOptions(IList<View3D> views)
        {
            // viewToUse stays -1 when the answer does not set it, for example after a cancel.
            var option = new Config.ImportOption { viewToUse = -1 };
            var record = Util.CreateRecord("options");
            foreach (View3D view in views)
            {
                // Adds one "view=<name>" field per view, in the list's order.
                Util.AddFields(record, "view", view.Name);
            }
            string[] answer = Ask(record);
            foreach (string field in answer ?? new string[0])
            {
                // Splits at the first '=' only, so a value may itself contain '='. Fields without
                // '=' or with an unknown name are skipped. A value the field type cannot take,
                // such as "abc" for an int, makes Convert.ChangeType throw. For example,
                // "unitScaleFator=0.0254" sets the float 0.0254 under invariant culture.
                var keyValue = field.Split(new[] { '=' }, 2);
                var member = typeof(Config.ImportOption).GetField(keyValue[0]);
                if (keyValue.Length == 2 && member != null)
                {
                    member.SetValue(option, Convert.ChangeType(keyValue[1], member.FieldType, CultureInfo.InvariantCulture));
                }
            }
            return option;
        }

        public IList<string> GetSelectFilterList(int combineMode, IList<string> filters)
        {
            var record = Util.CreateRecord("filters", "mode", combineMode);
            foreach (string filter in filters)
            {
                Util.AddFields(record, "filter", filter);
            }
            string[] answer = Ask(record);
            // Empty fields are dropped, and a failed question gives an empty list.
            return answer == null ? new List<string>() : answer.Where(a => a.Length > 0).ToList();
        }
    }
}
