using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Xunit;

namespace ElneMex.Tests
{
    // Runs the built program as its users do, in a temporary working directory that holds the
    // service table (services.txt), the log and the registry.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Matches a bracketed date and time with four-digit year and two-digit fields, then " : ",
        /// at the start of a line; Messages appends a capture group to it and the logging test
        /// checks every line against it.
        /// </summary>
        private const string LogPrefix = @"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\] : ";
        /// <summary>
        /// A random name under the temp path, so each instance gets its own directory.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ProgramTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private Process Start(string args, string services)
        {
            File.WriteAllText(Path.Combine(dir, "services.txt"), services);
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ElneMex.exe");
            // Only the exe path is quoted; args pass through raw, so callers quote a service list
            // themselves, as in "\"A;B\"".
            var info = new ProcessStartInfo("mono", $"\"{exe}\" {args}")
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            // Keeps the child's registry writes, such as setversion, inside the test directory, so
            // Dispose removes them.
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(dir, "registry");
            return Process.Start(info);
        }

        private string Run(string args, string services = "")
        {
            using (var process = Start(args, services))
            {
                // Output is read to the end before waiting, since waiting first could block once
                // the child fills the pipe.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        // The messages of the log's timestamped lines.
        private string[] Messages(string log = "log")
        {
            // Lines without the timestamp prefix, such as exception text, are skipped, so
            // expectations list only the messages themselves.
            return File.ReadAllLines(Path.Combine(dir, log))
                .Select(line => Regex.Match(line, LogPrefix + "(.*)$"))
                .Where(match => match.Success)
                .Select(match => match.Groups[1].Value)
                .ToArray();
        }

        private string Table => File.ReadAllText(Path.Combine(dir, "services.txt"));

        [Fact]
        public void PrintsUsageWithoutArgumentsAndForHelp()
        {
            Assert.Contains("Usage: <ACTION> <ServiceName[;ServiceName2...]> [LogFilePath [reverse]]", Run(""));
            // Help prints usage even when a service list and log path follow.
            Assert.Contains("Usage: <ACTION>", Run("help A log"));
        }

        [Fact]
        public void ReportsAnUnknownAction()
        {
            Assert.Contains("Incorrect service action requested: pause", Run("pause A log"));
            Assert.Equal(new[] { "Starting Service Manager", "Incorrect service action requested: pause" }, Messages());
        }

        [Fact]
        public void LogsWithTimestampsInANewFolderOrToTheConsoleOnly()
        {
            // The logs folder does not exist yet, so the program has to create it.
            Run("start A logs/manager.log", "A=Stopped\n");
            Assert.All(File.ReadAllLines(Path.Combine(dir, "logs", "manager.log")), line => Assert.Matches(LogPrefix, line));
            Assert.Equal(new[] { "Starting Service Manager", "info: successfully started service 'A'" }, Messages("logs/manager.log"));

            // Giving the existing folder as log path reports the path error but still handles the
            // action; Single confirms no file was added to the folder.
            var output = Run("pause A logs");
            Assert.Contains("Incorrect path for log file", output);
            Assert.Contains("Incorrect service action requested: pause", output);
            Assert.Single(Directory.GetFileSystemEntries(Path.Combine(dir, "logs")));
        }

        [Fact]
        public void SetVersionStoresItInTheRegistry()
        {
            Run("start A log setversion:7.4.1", "A=Running\n");
            // Setting the same variable here lets this process's Registry read the store the child
            // wrote.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(dir, "registry"));
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Fenbeno"))
                Assert.Equal("7.4.1", key.GetValue("fenbenoVersion"));
        }

        [Fact]
        public void StartsEachService()
        {
            Run("start \"A;B\" log", "A=Stopped\nB=Stopped\n");
            Assert.Equal("A=Running\nB=Running\n", Table);
            Assert.Equal(new[] { "Starting Service Manager", "info: successfully started service 'A'", "info: successfully started service 'B'" }, Messages());
        }

        [Fact]
        public void StopReportsEachServiceAndGoesOn()
        {
            // The unknown name and the empty entry each log their own message and the loop goes
            // on; B, already Stopped, is reported and left unchanged.
            Run("stop \"Gone;;A;B\" log", "A=Running\nB=Stopped\n");
            Assert.Equal("A=Stopped\nB=Stopped\n", Table);
            Assert.Equal(new[] { "Starting Service Manager", "Warning: Service Gone is not accessible or doesn't exist", "Invalid service name ''",
                "info: successfully stopped service 'A'", "info: Service B is already Stopped" }, Messages());
        }

        [Fact]
        public void RetriesAFailedStopOnceAndThenStopsW3svcAfterWas()
        {
            Run("stop WAS log", "WAS=PausePending\nW3SVC=Running\n");
            Assert.Equal("WAS=PausePending\nW3SVC=Stopped\n", Table);
            Assert.Equal(new[] { "Starting Service Manager", "error: couldn't stop service 'WAS', exception occued:", "info: making second attampt to stop it...",
                "error: couldn't stop service 'WAS', exception occued:", "info: successfully stopped service 'W3SVC'" }, Messages());
        }

        [Fact]
        public void WaitsForAPendingServiceBeforeStoppingOrStartingIt()
        {
            // The service finishes starting during the wait, so the start has nothing left to do.
            foreach (var (action, done) in new[] { ("stop", "stopped"), ("start", "started") })
                using (var process = Start($"{action} A", "A=StartPending\n"))
                {
                    // This line comes before the table changes, showing the program is already
                    // polling.
                    Assert.Contains("info: service 'A' is in 'StartPending', waiting", process.StandardOutput.ReadLine());
                    // Status Running ends the wait, since WaitForStatus refreshes every 250 ms,
                    // and the action is then reported as done.
                    File.WriteAllText(Path.Combine(dir, "services.txt"), "A=Running\n");
                    Assert.Contains($"info: successfully {done} service 'A'", process.StandardOutput.ReadToEnd());
                }
        }

        [Fact]
        public void RestartStopsAllThenStartsAllInListOrder()
        {
            // Both stops are logged before either start.
            Run("restart \"A;B\" log", "A=Running\nB=Running\n");
            Assert.Equal(new[] { "Starting Service Manager", "info: successfully stopped service 'A'", "info: successfully stopped service 'B'",
                "info: successfully started service 'A'", "info: successfully started service 'B'" }, Messages());
        }

        [Fact]
        public void ReverseTakesTheListInReverseOrder()
        {
            // A fourth argument of reverse makes B go first.
            Assert.Contains("Reverse parameter detected", Run("start \"A;B\" log reverse", "A=Stopped\nB=Stopped\n"));
            Assert.Equal(new[] { "Starting Service Manager", "info: successfully started service 'B'", "info: successfully started service 'A'" }, Messages());
        }
    }
}
