using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace DiskTrace.Tests
{
    /// <summary>
    /// Starts the built program as its users do, with a feed of kernel events that each test writes
    /// for the stand-in trace, and reads what it prints and the report file.
    /// </summary>
    public class DiskActivityTracerTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own folder, and
        /// Dispose removes it with everything written inside.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("disktrace").FullName;

        string Report => Path.Combine(dir, "trace.log");

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        // A background process may inherit an ignored SIGINT; env gives the program the default.
        Process Start(string feed, params string[] args)
        {
            string events = Path.Combine(dir, "events.txt");
            File.WriteAllText(events, feed);
            // Output is redirected so the tests can read what the program prints; stdin and stderr
            // are left as they are.
            var info = new ProcessStartInfo("env") { RedirectStandardOutput = true };
            info.ArgumentList.Add("--default-signal=INT");
            info.ArgumentList.Add("dotnet");
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DiskTrace.dll"));
            foreach (string arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            info.Environment["DISKTRACE_EVENTS"] = events;
            return Process.Start(info);
        }

        (int ExitCode, string Output) Run(string feed, params string[] args)
        {
            using Process process = Start(feed, args);
            // Draining stdout before waiting keeps the child from blocking on a full pipe while
            // the test waits for it to exit.
            string output = process.StandardOutput.ReadToEnd();
            // The 30-second bound makes a run that never ends fail the test instead of hanging it.
            Assert.True(process.WaitForExit(30000));
            return (process.ExitCode, output);
        }

        static string Lines(params string[] lines)
        {
            // Every line, the last included, ends in "\n", so an element "\n" adds a blank line:
            // Lines("a", "\n") gives "a\n\n\n".
            return string.Join("\n", lines) + "\n";
        }

        [Fact]
        public void TimeoutWritesEachNamedFileWithItsWritesBeforeItsReads()
        {
            // The report must hold only this run's output, so the earlier content has to be
            // replaced rather than appended to.
            File.WriteAllText(Report, "an earlier run's report");
            // Keys 11, 12 and 13 get names, and only those files appear in the report. Key 14 has
            // no name. Key 0 is named, yet none of its events are reported. The blank line is
            // skipped because it has fewer than two fields.
            var (exitCode, output) = Run(Lines(
                "# names: by FileObject, by another file event, and from the second session",
                "FileIOCreate 11 C:\\data\\created file.bin",
                "FileIORename 12 C:\\data\\renamed.bin",
                "FileIOName 13 C:\\data\\named.bin",
                "FileIOCreate 0 C:\\data\\zero.bin",
                "DiskIORead 11 4096 1",
                "DiskIOWrite 11 8192 2.5",
                "",
                "DiskIOWrite 12 8192 2",
                "DiskIORead 13 512 0.25",
                "DiskIORead 14 4096 1",
                "DiskIORead 0 4096 1"),
                "-OutEventFilePath", Report, "-TraceTimeout", "1");

            Assert.Equal(0, exitCode);
            Assert.Contains("Default timeout is 1 seconds", output);
            Assert.Contains("Stopped to capture the disk activity trace events", output);
            Assert.Equal(Lines(
                "Show disk activities events ",
                "File name is C:\\data\\created file.bin",
                "Write events are ",
                "DiskIOWrite FileKey=11 TransferSize=8192 DiskServiceTimeMSec=2.5",
                "Read events are ",
                "DiskIORead FileKey=11 TransferSize=4096 DiskServiceTimeMSec=1",
                "\n",
                "File name is C:\\data\\renamed.bin",
                "Write events are ",
                "DiskIOWrite FileKey=12 TransferSize=8192 DiskServiceTimeMSec=2",
                "\n",
                "File name is C:\\data\\named.bin",
                "Read events are ",
                "DiskIORead FileKey=13 TransferSize=512 DiskServiceTimeMSec=0.25",
                "\n"), File.ReadAllText(Report));
        }

        [Fact]
        public void ReadsAndWritesAreKeptWhenLargeOrSlowEnough()
        {
            // Each pair sits on one side of a bound. A read of 4096 bytes is kept and one of 4095
            // is dropped, with MinFileIOSizeInBytes 4096. A wait of 500 ms is kept and one of
            // 499.9 ms is dropped, with 0.5 seconds. A write of 65536 bytes is kept and one of
            // 65535 is dropped, with MinDiskIOSizeInBytes 65536. One kept write leaves out the
            // other write of 8192 bytes to the same file.
            var (exitCode, _) = Run(Lines(
                "FileIOCreate 21 C:\\large-read",
                "FileIOCreate 22 C:\\slow-read",
                "FileIOCreate 23 C:\\writes",
                "FileIOCreate 24 C:\\small-and-fast",
                "DiskIORead 21 4096 1",
                "DiskIORead 22 512 500",
                "DiskIOWrite 23 65536 1",
                "DiskIOWrite 23 8192 1",
                "DiskIORead 24 4095 499.9",
                "DiskIOWrite 24 65535 499.9"),
                "-outeventfilepath", Report, "-TraceTimeout", "1", "-MinFileIOSizeInBytes", "4096",
                "-MinDiskIOSizeInBytes", "65536", "-IOWaitTimeInSeconds", "0.5");

            Assert.Equal(0, exitCode);
            Assert.Equal(Lines(
                "Show disk activities events ",
                "File name is C:\\large-read",
                "Read events are ",
                "DiskIORead FileKey=21 TransferSize=4096 DiskServiceTimeMSec=1",
                "\n",
                "File name is C:\\slow-read",
                "Read events are ",
                "DiskIORead FileKey=22 TransferSize=512 DiskServiceTimeMSec=500",
                "\n",
                "File name is C:\\writes",
                "Write events are ",
                "DiskIOWrite FileKey=23 TransferSize=65536 DiskServiceTimeMSec=1",
                "\n"), File.ReadAllText(Report));
        }

        [Fact]
        public void BadArgumentsEndTheRunWithoutAReport()
        {
            // Without OutEventFilePath the program prints its complaint and still exits with 0,
            // before any capture starts.
            var (exitCode, output) = Run("", "-TraceTimeout", "1");
            Assert.Equal(0, exitCode);
            Assert.Contains("Arguments missing!", output);
            Assert.DoesNotContain("Started to capture", output);

            // A number that does not parse ends the run through the unhandled-exception handler.
            (exitCode, output) = Run("", "-OutEventFilePath", Report, "-TraceTimeout", "soon");
            Assert.Equal(1, exitCode);
            Assert.DoesNotContain("Started to capture", output);
            Assert.False(File.Exists(Report));
        }

        [Fact]
        public void ControlCEndsTheCaptureAndWritesTheReport()
        {
            using Process process = Start(Lines(
                "FileIOQueryInfo 31 C:\\queried.bin",
                "FileIOFileRundown 32 C:\\rundown.bin",
                "DiskIORead 31 4096 1",
                "DiskIOWrite 32 8192 1"),
                "-OutEventFilePath", Report, "-TraceTimeout", "600");
            // The lines are read only up to the timeout message, so the rest of stdout stays
            // unread for the check after exit.
            string line;
            while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("Default timeout"))
            {
            }
            // The Ctrl+C handler is registered just after the timeout is printed.
            Thread.Sleep(1000);
            // kill -INT sends SIGINT, which .NET on Unix raises as a Control+C press. A timeout of
            // 600 seconds rules out the timer ending the run in time.
            Process.Start("kill", "-INT " + process.Id).WaitForExit();

            Assert.True(process.WaitForExit(15000));
            Assert.Equal(0, process.ExitCode);
            Assert.Contains("Control+C is pressed", process.StandardOutput.ReadToEnd());
            // FileIORename-like names arrive here by two routes. FileIOQueryInfo needs the FileIO
            // keyword and FileIOFileRundown needs DiskFileIO, so both names in the report show
            // that both keywords were enabled.
            Assert.Equal(Lines(
                "Show disk activities events ",
                "File name is C:\\queried.bin",
                "Read events are ",
                "DiskIORead FileKey=31 TransferSize=4096 DiskServiceTimeMSec=1",
                "\n",
                "File name is C:\\rundown.bin",
                "Write events are ",
                "DiskIOWrite FileKey=32 TransferSize=8192 DiskServiceTimeMSec=1",
                "\n"), File.ReadAllText(Report));
        }
    }
}
