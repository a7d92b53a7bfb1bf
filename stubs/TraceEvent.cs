// A stand-in for the Windows kernel event trace (ETW) as DiskTrace reaches it through the NuGet
// package Microsoft.Diagnostics.Tracing.TraceEvent, built in the package's place where there is no
// Windows kernel. It holds only the types and members that DiskTrace uses. The "kernel" is a text
// file of events named by the environment variable DISKTRACE_EVENTS (unset: no events), one event
// a line, fields split by white space:
//   DiskIORead|DiskIOWrite <key> <TransferSize> <DiskServiceTimeMSec>
//   <file event name> <key> <file name, to the end of the line>
// Keys are decimal: FileObject for FileIOCreate, FileKey for every other event. Blank lines and
// lines that start with # are passed over.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using Microsoft.Diagnostics.Tracing.Session;

namespace Microsoft.Diagnostics.Tracing.Session
{
    public sealed class TraceEventSession : IDisposable
    {
        public TraceEventSession(string sessionName)
        {
            Source = new ETWTraceEventSource(this);
        }

        /// <summary>A stand-in session lives in this process alone, so it ends with it either way.</summary>
        public bool StopOnDispose { get; set; } = true;

        public ETWTraceEventSource Source { get; }

        internal KernelTraceEventParser.Keywords Enabled { get; private set; }

        /// <summary>Whether this process is privileged here (root).</summary>
        public static bool? IsElevated()
        {
            return Environment.IsPrivilegedProcess;
        }

        /// <summary>Records the keywords whose events Source.Process() raises; false: the session is new.</summary>
        public bool EnableKernelProvider(KernelTraceEventParser.Keywords flags)
        {
            Enabled |= flags;
            return false;
        }

        public bool Stop(bool noThrow)
        {
            Source.StopProcessing();
            return true;
        }

        public void Dispose()
        {
            Source.StopProcessing();
        }
    }
}

namespace Microsoft.Diagnostics.Tracing
{
    public sealed class ETWTraceEventSource
    {
        readonly TraceEventSession session;
        readonly ManualResetEventSlim stopped = new ManualResetEventSlim();

        internal ETWTraceEventSource(TraceEventSession session)
        {
            this.session = session;
        }

        public KernelTraceEventParser Kernel { get; } = new KernelTraceEventParser();

        /// <summary>
        /// Raises the feed's events, in file order, that the session enabled, then waits until the
        /// session is stopped. As with a real-time session, events reach only a source that is being
        /// processed: one stopped already raises none and returns at once.
        /// </summary>
        public void Process()
        {
            string path = Environment.GetEnvironmentVariable("DISKTRACE_EVENTS");
            if (!string.IsNullOrEmpty(path) && !stopped.IsSet)
            {
                foreach (string line in File.ReadLines(path))
                {
                    string[] fields = line.Trim().Split((char[])null, 3, StringSplitOptions.RemoveEmptyEntries);
                    if (fields.Length > 1 && !fields[0].StartsWith('#'))
                    {
                        Kernel.Raise(session.Enabled, fields[0], ulong.Parse(fields[1]), fields.Length > 2 ? fields[2].Trim() : "");
                    }
                }
            }
            stopped.Wait();
        }

        public void StopProcessing()
        {
            stopped.Set();
        }
    }

    /// <summary>An event: its name and its fields, for ToString().</summary>
    public abstract class TraceEvent
    {
        readonly string text;

        protected TraceEvent(string eventName, params (string Name, object Value)[] fields)
        {
            text = eventName + string.Concat(fields.Select(f => " " + f.Name + "=" + Convert.ToString(f.Value, CultureInfo.InvariantCulture)));
        }

        public override string ToString()
        {
            return text;
        }
    }
}

namespace Microsoft.Diagnostics.Tracing.Parsers
{
    public sealed class KernelTraceEventParser
    {
        [Flags]
        public enum Keywords : long
        {
            DiskIO = 0x100,
            DiskFileIO = 0x200,
            DiskIOInit = 0x400,
            FileIO = 0x2000000,
            FileIOInit = 0x4000000,
        }

        public event Action<DiskIOTraceData> DiskIORead, DiskIOWrite;
        public event Action<FileIOReadWriteTraceData> FileIORead, FileIOWrite;
        public event Action<FileIOCreateTraceData> FileIOCreate;
        public event Action<FileIOInfoTraceData> FileIODelete, FileIOQueryInfo, FileIORename;
        public event Action<FileIOSimpleOpTraceData> FileIOCleanup;
        public event Action<FileIODirEnumTraceData> FileIODirEnum;
        public event Action<MapFileTraceData> FileIOMapFile;
        public event Action<FileIONameTraceData> FileIOName, FileIOFileCreate, FileIOFileDelete, FileIOFileRundown;

        /// <summary>Raises one feed line's event to its handlers when the session enabled its keyword.</summary>
        internal void Raise(Keywords enabled, string name, ulong key, string rest)
        {
            bool disk = enabled.HasFlag(Keywords.DiskIO), names = enabled.HasFlag(Keywords.DiskFileIO), file = enabled.HasFlag(Keywords.FileIO);
            switch (name)
            {
                case "DiskIORead": if (disk) DiskIORead?.Invoke(ParseDiskIO(name, key, rest)); break;
                case "DiskIOWrite": if (disk) DiskIOWrite?.Invoke(ParseDiskIO(name, key, rest)); break;
                case "FileIORead": if (file) FileIORead?.Invoke(new FileIOReadWriteTraceData(name, key, rest)); break;
                case "FileIOWrite": if (file) FileIOWrite?.Invoke(new FileIOReadWriteTraceData(name, key, rest)); break;
                case "FileIOCreate": if (file) FileIOCreate?.Invoke(new FileIOCreateTraceData(name, key, rest)); break;
                case "FileIODelete": if (file) FileIODelete?.Invoke(new FileIOInfoTraceData(name, key, rest)); break;
                case "FileIOQueryInfo": if (file) FileIOQueryInfo?.Invoke(new FileIOInfoTraceData(name, key, rest)); break;
                case "FileIORename": if (file) FileIORename?.Invoke(new FileIOInfoTraceData(name, key, rest)); break;
                case "FileIOCleanup": if (file) FileIOCleanup?.Invoke(new FileIOSimpleOpTraceData(name, key, rest)); break;
                case "FileIODirEnum": if (file) FileIODirEnum?.Invoke(new FileIODirEnumTraceData(name, key, rest)); break;
                case "FileIOMapFile": if (file) FileIOMapFile?.Invoke(new MapFileTraceData(name, key, rest)); break;
                case "FileIOName": if (names) FileIOName?.Invoke(new FileIONameTraceData(name, key, rest)); break;
                case "FileIOFileCreate": if (names) FileIOFileCreate?.Invoke(new FileIONameTraceData(name, key, rest)); break;
                case "FileIOFileDelete": if (names) FileIOFileDelete?.Invoke(new FileIONameTraceData(name, key, rest)); break;
                case "FileIOFileRundown": if (names) FileIOFileRundown?.Invoke(new FileIONameTraceData(name, key, rest)); break;
            }
        }

        /// <summary>Reads a disk event's "TransferSize DiskServiceTimeMSec".</summary>
        static DiskIOTraceData ParseDiskIO(string name, ulong key, string rest)
        {
            string[] values = rest.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            return new DiskIOTraceData(name, key, int.Parse(values[0], CultureInfo.InvariantCulture), double.Parse(values[1], CultureInfo.InvariantCulture));
        }
    }
}

namespace Microsoft.Diagnostics.Tracing.Parsers.Kernel
{
    public sealed class DiskIOTraceData(string eventName, ulong fileKey, int transferSize, double diskServiceTimeMSec)
        : TraceEvent(eventName, ("FileKey", fileKey), ("TransferSize", transferSize), ("DiskServiceTimeMSec", diskServiceTimeMSec))
    {
        public ulong FileKey => fileKey;
        public int TransferSize => transferSize;
        public double DiskServiceTimeMSec => diskServiceTimeMSec;
    }

    public sealed class FileIOCreateTraceData(string eventName, ulong fileObject, string fileName)
        : TraceEvent(eventName, ("FileObject", fileObject), ("FileName", fileName))
    {
        public ulong FileObject => fileObject;
        public string FileName => fileName;
    }

    /// <summary>A file event keyed by FileKey that carries a file name.</summary>
    public abstract class FileKeyTraceData(string eventName, ulong fileKey, string fileName)
        : TraceEvent(eventName, ("FileKey", fileKey), ("FileName", fileName))
    {
        public ulong FileKey => fileKey;
        public string FileName => fileName;
    }

    public sealed class FileIOReadWriteTraceData(string eventName, ulong fileKey, string fileName) : FileKeyTraceData(eventName, fileKey, fileName);
    public sealed class FileIOInfoTraceData(string eventName, ulong fileKey, string fileName) : FileKeyTraceData(eventName, fileKey, fileName);
    public sealed class FileIOSimpleOpTraceData(string eventName, ulong fileKey, string fileName) : FileKeyTraceData(eventName, fileKey, fileName);
    public sealed class FileIODirEnumTraceData(string eventName, ulong fileKey, string fileName) : FileKeyTraceData(eventName, fileKey, fileName);
    public sealed class MapFileTraceData(string eventName, ulong fileKey, string fileName) : FileKeyTraceData(eventName, fileKey, fileName);
    public sealed class FileIONameTraceData(string eventName, ulong fileKey, string fileName) : FileKeyTraceData(eventName, fileKey, fileName);
}
