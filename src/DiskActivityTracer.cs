/*
 * Records Windows kernel disk and file I/O events for a set time and writes a per-file report of
 * the disk reads and writes that were large or slow enough to keep. Main checks elevation and
 * arguments, then calls CaptureEvents, which opens two trace sessions and pumps each on its own
 * thread until a one-shot timer or Ctrl+C ends them. While the sessions run, disk read and write
 * handlers store event text under the event's file key, and the file I/O handlers map file keys to
 * path names. After capture, PrintCapturedEvents joins the two through the file key and logs only
 * keys that got a name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Session;
using zenroTia.Common.Utilities;
using System.Threading;
namespace DiskTrace
{
    /// <summary>
    /// Holds every setting and every collection in static fields, so the handlers in CaptureEvents
    /// and the report in PrintCapturedEvents share one set of state for the single run in Main.
    /// </summary>
    class DiskActivityTracer
    {
        /// <summary>
        /// Capture length in seconds, printed as seconds and turned into the timer's due time by
        /// multiplying by 1000.
        /// </summary>
        static int timeout;
        /// <summary>
        /// Output path from the command line, assigned to Log.LogFile so the final report goes
        /// there.
        /// </summary>
        static string _eventFilePath;
        /// <summary>
        /// Service-time threshold in milliseconds; a disk event at or above it is kept whatever its
        /// size.
        /// </summary>
        static double _waittimeinMs = 0;
        /// <summary>
        /// Minimum transfer size in bytes for keeping a disk read event.
        /// </summary>
        static int _minFileIOSize = 0;
        /// <summary>
        /// Minimum transfer size in bytes for keeping a disk write event.
        /// </summary>
        static int _minDiskIOSize = 0;

        // Filled by the handlers of both sessions, which are pumped on two threads.
        static IDictionary<string, string> FileAndPath = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
        /// <summary>
        /// Text of each kept disk write event, grouped by the file key string; touched only by
        /// iosession handlers.
        /// </summary>
        static Dictionary<string,List<string>> IOWriteEvents = new Dictionary<string, List<string>>();
        /// <summary>
        /// Text of each kept disk read event, grouped by the file key string; touched only by
        /// iosession handlers.
        /// </summary>
        static Dictionary<string,List<string>> IOReadEvents = new Dictionary<string, List<string>>();
        /// <summary>
        /// File keys that had at least one kept disk read or write; PrintCapturedEvents walks this
        /// set to build the report.
        /// </summary>
        static HashSet<string> FileObjectsTrace = new HashSet<string>();      
        

        /// <summary>
        /// Stops early, printing a message, if the process is not elevated or the event file path
        /// is missing. Otherwise it captures events and then prints the report.
        /// </summary>
        static void Main(string[] args)
        {
            // Ends the process with exit code 1 on any exception that nothing catches, including
            // one thrown on a timer or task thread.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            // Kernel trace sessions need an elevated process, so the check comes before any
            // argument is read.
            bool isAdmin = TraceEventSession.IsElevated() == true;
            if(!isAdmin)
            {
                Console.WriteLine("Please run in elevated(Admin) prompt to run this executable.");
                return;
            }
            CommandLineArguments cmdArgs = new CommandLineArguments(args);
            timeout = cmdArgs.TraceTimeout;
            _eventFilePath = cmdArgs.OutEventFilePath;
            // Converts the wait argument from seconds to milliseconds to match
            // DiskServiceTimeMSec; for example 2 seconds gives 2000.
            _waittimeinMs = TimeSpan.FromSeconds(cmdArgs.IOWaitTimeInSeconds).TotalMilliseconds;
            _minFileIOSize = cmdArgs.MinFileIOSizeInBytes;
            _minDiskIOSize = cmdArgs.MinDiskIOSizeInBytes;


            //Arguments missing
            if (cmdArgs.ArgsMissing(new string[] { _eventFilePath}))
            {
                // Only the event file path is checked here; the timeout and size thresholds are
                // used as parsed.
                Console.WriteLine("Arguments missing!");
                return;
            }
            // Set before capture so that everything logged during the run and the final report go
            // to the chosen file.
            Log.LogFile = _eventFilePath;
            try
            {
                // A failure in session setup or pumping is printed and swallowed, so the report
                // below still runs on whatever was collected.
                CaptureEvents();
            }
            catch(Exception exp)
            {
                Console.WriteLine("CaptureEvents Exception: "+ exp);
            }
            // Runs only after CaptureEvents has returned, when both sessions have stopped feeding
            // the collections.
            PrintCapturedEvents();
        }


        /// <summary>
        /// Opens both sessions, wires the handlers, starts the stop timer and blocks until both
        /// event pumps return. iosession brings the disk events and most of the file name sources,
        /// and kernelSession brings the name, create, delete and rundown events. Both write into
        /// FileAndPath.
        /// </summary>
        static void CaptureEvents()
        {
            Console.WriteLine("Started to capture disk activity trace events");
            Console.WriteLine("Default timeout is " +  timeout +" seconds");
            // The outer session supplies only file name events; it is disposed after the inner one
            // when the using blocks unwind.
            using (var kernelSession = new TraceEventSession("eG_DiskFileIO_Trace"))
            {
                // Makes disposal also stop the kernel session, so it is ended even if an exception
                // leaves the using block.
                kernelSession.StopOnDispose = true;
                using (TraceEventSession iosession = new TraceEventSession("eG_DiskIO_FileIOInit_Trace"))
                {
                    iosession.StopOnDispose = true;

                    // Local function so it can reach both sessions; stopping them makes the
                    // blocking Process calls return.
                    void OnCancelKeyPress(object sender, ConsoleCancelEventArgs args)
                    {
                        Console.WriteLine("Control+C is pressed");
                        iosession.Stop(false);
                        kernelSession.Stop(false);
                        iosession.Dispose();
                        kernelSession.Dispose();
                        // Cancelling the default Ctrl+C action keeps the process alive, so
                        // CaptureEvents returns normally and the report is still written.
                        args.Cancel = true;
                    }
                    Console.CancelKeyPress += OnCancelKeyPress;
                    // Disk and file I/O keywords together give the disk events with a FileKey plus
                    // the file events that carry names for those keys.
                    iosession.EnableKernelProvider(KernelTraceEventParser.Keywords.DiskIO | KernelTraceEventParser.Keywords.DiskIOInit | KernelTraceEventParser.Keywords.FileIO | KernelTraceEventParser.Keywords.FileIOInit);
                    // DiskFileIO brings the file name events handled on kernelSession below.
                    kernelSession.EnableKernelProvider(Microsoft.Diagnostics.Tracing.Parsers.KernelTraceEventParser.Keywords.DiskFileIO);

                    // Keeps a disk read when its key is non-zero and its size reaches
                    // _minFileIOSize or its service time reaches _waittimeinMs; any error in the
                    // handler drops that event.
                    iosession.Source.Kernel.DiskIORead += delegate (Microsoft.Diagnostics.Tracing.Parsers.Kernel.DiskIOTraceData data)
                    {
                        try
                        {
                            string fileObject = Convert.ToString(data.FileKey);
                            string eventText = Convert.ToString(data);

                            // A zero key cannot be joined to a name, so it is skipped. Example
                            // with a 4096-byte minimum and 500 ms: a 512-byte read taking 20 ms is
                            // dropped, and the same read taking 600 ms is kept. With a zero wait
                            // time, any event whose service time is zero or more passes.
                            if (fileObject != "0" && (data.TransferSize >= _minFileIOSize || data.DiskServiceTimeMSec >= _waittimeinMs))
                            {
                                // The key is added even if no name ever arrives for it;
                                // PrintCapturedEvents leaves out such keys.
                                FileObjectsTrace.Add(fileObject);
                                if (!IOReadEvents.ContainsKey(fileObject))
                                {
                                    IOReadEvents.Add(fileObject, new List<string>() { eventText });
                                }
                                else
                                {
                                    // The stored list is copied, the new text is added to the
                                    // copy, and the copy replaces the entry, so a list taken out
                                    // earlier is not changed.
                                    List<string> fileEvents = new List<string>(IOReadEvents[fileObject]);
                                    fileEvents.Add(eventText);
                                    IOReadEvents[fileObject] = fileEvents;
                                }
                            }
                        }
                        catch
                        {
                        }

                    };

                    // Same as the read handler but tests size against _minDiskIOSize and stores
                    // into IOWriteEvents.
                    iosession.Source.Kernel.DiskIOWrite += delegate (Microsoft.Diagnostics.Tracing.Parsers.Kernel.DiskIOTraceData data)
                    {
                        try
                        {
                            string fileObject = Convert.ToString(data.FileKey);
                            string eventText = Convert.ToString(data);

                            // Example with a 65536-byte minimum and 1000 ms: a 131072-byte write
                            // is kept however fast it was, and a 4096-byte write is kept only if
                            // it took at least 1000 ms.
                            if (fileObject != "0" && (data.TransferSize >= _minDiskIOSize || data.DiskServiceTimeMSec >= _waittimeinMs))
                            {
                                FileObjectsTrace.Add(fileObject);
                                if (!IOWriteEvents.ContainsKey(fileObject))
                                {
                                    IOWriteEvents.Add(fileObject, new List<string>() { eventText });
                                }
                                else
                                {
                                    List<string> fileEvents = new List<string>(IOWriteEvents[fileObject]);
                                    fileEvents.Add(eventText);
                                    IOWriteEvents[fileObject] = fileEvents;
                                }
                            }
                        }
                        catch
                        {
                        }


                    };

                    // This and the other file I/O handlers on iosession only learn names: each
                    // non-empty name with a non-zero key is stored once, and the first name seen
                    // for a key stays.
                    iosession.Source.Kernel.FileIORead += delegate (Microsoft.Diagnostics.Tracing.Parsers.Kernel.FileIOReadWriteTraceData data)
                    {
                        try
                        {
                            string fileObject = Convert.ToString(data.FileKey);
                            string fileName = data.FileName;
                            if (!string.IsNullOrEmpty(fileName))
                            {
                                if (fileObject != "0")
                                {
                                    // FileAndPath is also written from the kernelSession thread,
                                    // so another thread may add the same key between this check
                                    // and Add. Add then throws, the empty catch drops the event,
                                    // and the name already stored stays.
                                    if (!FileAndPath.ContainsKey(fileObject))
                                    {
                                        FileAndPath.Add(fileObject, fileName);
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }

                    };

                    iosession.Source.Kernel.FileIOWrite += delegate (Microsoft.Diagnostics.Tracing.Parsers.Kernel.FileIOReadWriteTraceData data)
                    {
                        try
                        {
                            string fileObject = Convert.ToString(data.FileKey);
                            string fileName = data.FileName;
                            if (!string.IsNullOrEmpty(fileName))
                            {
                                if (fileObject != "0")
                                {

                                    if (!FileAndPath.ContainsKey(fileObject))
                                    {
                                        FileAndPath.Add(fileObject, fileName);
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }

                    };

                    // Create events are keyed by FileObject rather than FileKey, so this entry
                    // joins only where that value equals a disk event's FileKey.
                    iosession.Source.Kernel.FileIOCreate += delegate (Microsoft.Diagnostics.Tracing.Parsers.Kernel.FileIOCreateTraceData data)
                    {
                        try
                        {
                            string fileObject = Convert.ToString(data.FileObject);
                            string fileName = data.FileName;
                            if (!string.IsNullOrEmpty(fileName))
                            {
                                if (fileObject != "0")
                                {

                                    if (!FileAndPath.ContainsKey(fileObject))
                                    {
                                        FileAndPath.Add(fileObject, fileName);
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }

                    };

                    // Delete, cleanup, query, enumeration, rename and map events follow the same
                    // first-name-wins rule as the read and write handlers above.
                    iosession.Source.Kernel.FileIODelete += delegate (Microsoft.Diagnostics.Tracing.Parsers.Kernel.FileIOInfoTraceData data)
                    {
                        try
                        {

                            string fileObject = Convert.ToString(data.FileKey);
                            string fileName = data.FileName;
                            if (!string.IsNullOrEmpty(fileName))
                            {
                                if (fileObject != "0")
                                {

                                    if (!FileAndPath.ContainsKey(fileObject))
                                    {
                                        FileAndPath.Add(fileObject, fileName);
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }

                    };

                    iosession.Source.Kernel.FileIOCleanup += delegate (Microsoft.Diagnostics.Tracing.Parsers.Kernel.FileIOSimpleOpTraceData data)
                    {
                        try
                        {

                            string fileObject = Convert.ToString(data.FileKey);
                            string fileName = data.FileName;
                            if (!string.IsNullOrEmpty(fileName))
                            {
                                if (fileObject != "0")
                                {

                                    if (!FileAndPath.ContainsKey(fileObject))
                                    {
                                        FileAndPath.Add(fileObject, fileName);
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }

                    };

                    iosession.Source.Kernel.FileIOQueryInfo += delegate (Microsoft.Diagnostics.Tracing.Parsers.Kernel.FileIOInfoTraceData data)
                    {
                        try
                        {

                            string fileObject = Convert.ToString(data.FileKey);
                            string fileName = data.FileName;
                            if (!string.IsNullOrEmpty(fileName))
                            {
                                if (fileObject != "0")
                                {
                                    if (!FileAndPath.ContainsKey(fileObject))
                                    {
                                        FileAndPath.Add(fileObject, fileName);
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }

                    };

                    iosession.Source.Kernel.FileIODirEnum += delegate (Microsoft.Diagnostics.Tracing.Parsers.Kernel.FileIODirEnumTraceData data)
                    {
                        try
                        {

                            string fileObject = Convert.ToString(data.FileKey);
                            string fileName = data.FileName;
                            if (!string.IsNullOrEmpty(fileName))
                            {
                                if (fileObject != "0")
                                {

                                    if (!FileAndPath.ContainsKey(fileObject))
                                    {
                                        FileAndPath.Add(fileObject, fileName);
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }

                    };

                    iosession.Source.Kernel.FileIORename += delegate (Microsoft.Diagnostics.Tracing.Parsers.Kernel.FileIOInfoTraceData data)
                    {
                        try
                        {

                            string fileObject = Convert.ToString(data.FileKey);
                            string fileName = data.FileName;
                            if (!string.IsNullOrEmpty(fileName))
                            {
                                if (fileObject != "0")
                                {

                                    if (!FileAndPath.ContainsKey(fileObject))
                                    {
                                        FileAndPath.Add(fileObject, fileName);
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }

                    };

                    iosession.Source.Kernel.FileIOMapFile += delegate (Microsoft.Diagnostics.Tracing.Parsers.Kernel.MapFileTraceData data)
                    {
                        try
                        {

                            string fileObject = Convert.ToString(data.FileKey);
                            string fileName = data.FileName;
                            if (!string.IsNullOrEmpty(fileName))
                            {
                                if (fileObject != "0")
                                {
                                    if (!FileAndPath.ContainsKey(fileObject))
                                    {
                                        FileAndPath.Add(fileObject, fileName);
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }

                    };

                    // Handlers on kernelSession run on the task started below, at the same time as
                    // the iosession handlers on the calling thread, which is why FileAndPath is a
                    // concurrent dictionary.
                    kernelSession.Source.Kernel.FileIOName += delegate (Microsoft.Diagnostics.Tracing.Parsers.Kernel.FileIONameTraceData data)
                    {
                        try
                        {

                            string fileObject = Convert.ToString(data.FileKey);
                            string fileName = data.FileName;
                            if (!string.IsNullOrEmpty(fileName))
                            {
                                if (fileObject != "0")
                                {
                                    if (!FileAndPath.ContainsKey(fileObject))
                                    {
                                        FileAndPath.Add(fileObject, fileName);
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    };

                    // Name events from creation follow the same non-empty name, non-zero key,
                    // first-name-wins rule.
                    kernelSession.Source.Kernel.FileIOFileCreate += delegate (Microsoft.Diagnostics.Tracing.Parsers.Kernel.FileIONameTraceData data)
                    {
                        try
                        {

                            string fileObject = Convert.ToString(data.FileKey);
                            string fileName = data.FileName;
                            if (!string.IsNullOrEmpty(fileName))
                            {
                                if (fileObject != "0")
                                {
                                    if (!FileAndPath.ContainsKey(fileObject))
                                    {
                                        FileAndPath.Add(fileObject, fileName);
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    };

                    // Name events from deletion still give a name, so keys of files removed during
                    // the run can appear in the report.
                    kernelSession.Source.Kernel.FileIOFileDelete += delegate (Microsoft.Diagnostics.Tracing.Parsers.Kernel.FileIONameTraceData data)
                    {
                        try
                        {

                            string fileObject = Convert.ToString(data.FileKey);
                            string fileName = data.FileName;
                            if (!string.IsNullOrEmpty(fileName))
                            {
                                if (fileObject != "0")
                                {

                                    if (!FileAndPath.ContainsKey(fileObject))
                                    {
                                        FileAndPath.Add(fileObject, fileName);
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    };

                    // Rundown events name files that were already open when the session started,
                    // which gives names to keys whose create event came before the trace.
                    kernelSession.Source.Kernel.FileIOFileRundown += delegate (Microsoft.Diagnostics.Tracing.Parsers.Kernel.FileIONameTraceData data)
                    {
                        try
                        {

                            string fileObject = Convert.ToString(data.FileKey);
                            string fileName = data.FileName;
                            if (!string.IsNullOrEmpty(fileName))
                            {
                                if (fileObject != "0")
                                {

                                    if (!FileAndPath.ContainsKey(fileObject))
                                    {
                                        FileAndPath.Add(fileObject, fileName);
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    };
                    // One-shot timer, since the period is Timeout.Infinite; for example a
                    // 60-second timeout gives a due time of 60000 ms. The callback stops event
                    // processing and then both sessions, pauses five seconds, and disposes them,
                    // which lets both Process calls return.
                    Timer timer = new Timer(obj =>
                    {
                        Console.WriteLine("Stopped to capture the disk activity trace events");
                        iosession.Source.StopProcessing();
                        kernelSession.Source.StopProcessing();
                        iosession.Stop(false);
                        kernelSession.Stop(false);
                        Thread.Sleep(5000);
                        iosession.Dispose();
                        kernelSession.Dispose();
                    }, null, timeout * 1000, Timeout.Infinite);

                    // Process() blocks until the session is stopped, so kernelSession is pumped on
                    // a task while iosession is pumped here; both return when the timer or Ctrl+C
                    // ends the sessions.
                    var nameTask = System.Threading.Tasks.Task.Run(() => kernelSession.Source.Process());
                    // Blocks the calling thread pumping iosession; it returns once the timer or
                    // Ctrl+C has stopped the session.
                    iosession.Source.Process();
                    // Waits for the kernelSession pump too, so no handler is still writing to
                    // FileAndPath when the report is built.
                    nameTask.Wait();
                    // Disposed after both pumps end; if Ctrl+C ended capture first, this keeps the
                    // callback from firing later.
                    timer.Dispose();
                }
            }
        }

        /// <summary>
        /// Builds the report as one string and logs it in a single call. For each kept key that has
        /// a name, it writes the name, then the write events, then the read events, then a blank
        /// separator. Keys with no name are left out entirely, together with their events.
        /// </summary>
        static void PrintCapturedEvents()
        {
            try
            {
                StringBuilder report = new StringBuilder();
                report.AppendLine("Show disk activities events ");
                foreach (string fileObject in FileObjectsTrace)
                {                    
                    string filename;
                    // A missing key gives an empty name, so the check below treats unnamed and
                    // empty-named keys alike.
                    if (!FileAndPath.ContainsKey(fileObject))
                    {
                        filename = string.Empty;
                    }
                    else
                    {
                        filename = FileAndPath[fileObject];
                    }
                    if (!string.IsNullOrEmpty(filename))
                    {
                        report.AppendLine("File name is " + filename);
                        List<string> fileEvents;
                        // Each section header is written only when its list has at least one
                        // entry, so a file with only reads shows no write header.
                        if (IOWriteEvents.ContainsKey(fileObject))
                        {
                            fileEvents = new List<string>(IOWriteEvents[fileObject]);
                            if (fileEvents != null)
                            {
                                if (fileEvents.Count > 0)
                                {
                                    report.AppendLine("Write events are ");
                                    foreach (string eventText in fileEvents)
                                    {
                                        report.AppendLine(eventText);
                                    }
                                }
                            }
                        }
                        // Reads are listed after writes for each file.
                        if (IOReadEvents.ContainsKey(fileObject))
                        {
                            fileEvents = new List<string>(IOReadEvents[fileObject]);
                            if (fileEvents != null)
                            {
                                if (fileEvents.Count > 0)
                                {
                                    report.AppendLine("Read events are ");
                                    foreach (string eventText in fileEvents)
                                    {
                                        report.AppendLine(eventText);
                                    }
                                }
                            }
                        }
                        // AppendLine adds its own line end after the "\n", so the gap between
                        // files is two line ends.
                        report.AppendLine("\n");
                    }
                }
                //Print result
                Log.Info(report.ToString(), false);
            }
            catch (Exception excp)
            {
                Console.WriteLine("PrintCapturedEvents Exception: " + excp);
            }
        }

        /// <summary>
        /// Exits without logging or printing the exception, so PrintCapturedEvents does not run on
        /// this path.
        /// </summary>
        static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Environment.Exit(1);
        }

    }
}
