/*
 * Tests GraphAllControl against the PAWZserver registry key it reads. Each test rewrites the key,
 * then checks either start and stop, through the child process, its pid and the Application event
 * log, or the argument string that build_arguments builds from the key.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace PawzGraphAll
{
    // Each test sets the PAWZserver key as a PAWZ installation would; run with the README's test command,
    // which gives the tests a registry and an event log of their own.
    public class GraphAllControlTests
    {
        /// <summary>
        /// Four directories above the test binaries' base directory. The PAWZ and JDK paths under
        /// stubs are built from it.
        /// </summary>
        static string root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        static string pawz = root + "/stubs/pawz/";
        static string logs = pawz + "logs/";

        static void SetKey(params string[] namesAndValues)
        {
            // Passing false means a missing key raises no error, so each test starts from exactly
            // the values it passes.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\AlvoVel\PAWZserver", false);
            RegistryKey rkey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\AlvoVel\PAWZserver");
            // Arguments alternate name and value. An odd count would index past the end on the
            // last name.
            for (int i = 0; i < namesAndValues.Length; i += 2)
                rkey.SetValue(namesAndValues[i], namesAndValues[i + 1]);
            rkey.Close();
        }

        static GraphAllControl StartWithStandIns()
        {
            SetKey("InstallDirectory", pawz, "JavaHomeDirectory", root + "/stubs/jdk", "LogDirectory", logs,
                "RawDataDirectory", pawz + "rawdata", "WebDirectory", pawz + "web");
            GraphAllControl control = new GraphAllControl();
            Assert.Equal(1, control.start());
            return control;
        }

        static void AssertLogged(string message)
        {
            // Passes if any Application log entry has exactly this message, so an entry left by an
            // earlier test can also satisfy it.
            Assert.Contains(new EventLog("Application").Entries.Cast<EventLogEntry>(), e => e.Message == message);
        }

        [Fact]
        public void StartRunsTheServerWithTheKeysArgumentsAndStopKillsIt()
        {
            // The same name build_arguments gives the server log: the log directory, then
            // PAWZgraphall_Java_LOG_, then the current time in this format, then .txt.
            string serverLog = logs + "PAWZgraphall_Java_LOG_" + DateTime.Now.ToString("ddMMMyyyyMMM") + ".txt";
            File.Delete(serverLog);
            GraphAllControl control = StartWithStandIns();
            int pid = control.java_pid;
            AssertLogged("Started java, pid: " + pid);
            // Polls at most 100 times at 100 ms, about ten seconds, until the log exists and is
            // not empty.
            for (int i = 0; i < 100 && !(File.Exists(serverLog) && new FileInfo(serverLog).Length > 0); i++)
                Thread.Sleep(100);
            // Expects exactly six lines: the raw data and web directories, this log's path,
            // pawz-server.txt in the install directory, and the two default ports.
            Assert.Equal(new[] { pawz + "rawdata", pawz + "web", serverLog, pawz + "pawz-server.txt", "2105", "1661" },
                File.ReadAllLines(serverLog));

            Assert.Equal(1, control.stop());
            Assert.True(control.java_process.HasExited);
            AssertLogged("Stopped child process, pid " + pid);
        }

        [Fact]
        public void OutputIsDrainedAsFastAsTheServerWritesIt()
        {
            string home = root + "/tests/bin/chatty";
            Directory.CreateDirectory(home + "/bin");
            File.Delete(home + "/done");
            // The script prints 20000 lines before it touches done. If that output were piped and
            // left unread, seq would block and done would not appear.
            File.WriteAllText(home + "/bin/java.exe", "#!/bin/sh\nseq 20000\ntouch " + home + "/done\nexec sleep 60\n");
            Process.Start(new ProcessStartInfo("/bin/chmod", "+x " + home + "/bin/java.exe") { UseShellExecute = false }).WaitForExit();
            SetKey("InstallDirectory", pawz, "JavaHomeDirectory", home);
            GraphAllControl control = new GraphAllControl();
            Assert.Equal(1, control.start());
            for (int i = 0; i < 100 && !File.Exists(home + "/done"); i++)
                Thread.Sleep(100);
            control.stop();
            Assert.True(File.Exists(home + "/done"));
        }

        [Fact]
        public void StopAfterJavaHasGoneForgetsItsPid()
        {
            GraphAllControl control = StartWithStandIns();
            control.java_process.Kill();
            control.java_process.WaitForExit();

            // Stopping after the child has already exited still returns 1 and resets java_pid to
            // 0.
            Assert.Equal(1, control.stop());
            Assert.Equal(0, control.java_pid);
        }

        [Fact]
        public void ArgumentsWithOnlyTheInstallDirectoryTakeTheDefaults()
        {
            SetKey("InstallDirectory", @"C:\PAWZ\");
            // With only InstallDirectory set, the heap option is empty, the log falls back to
            // C:\pawz_graph_all.txt and the ports fall back to 2105 and 1661. The -cp path comes
            // from the argument, not from the key.
            Assert.Equal("   -cp \"C:\\PAWZ\"\\jar\\graphallserver.jar  com.alvovel.pawz.graphall.server.ServerMain      "
                + "C:\\pawz_graph_all.txt  \"C:\\PAWZ\"\\pawz-server.txt  2105  1661",
                new GraphAllControl().build_arguments("\"C:\\PAWZ\""));
        }

        [Fact]
        public void ArgumentsTakeEveryValueOfTheKeyAndQuoteThoseWithSpaces()
        {
            SetKey("InstallDirectory", @"C:\PAWZ\", "Max Heap Size\\0", "-Xmx512m", "Port_Graphall", "3105", "Port_PAWZ", "2661",
                "LogDirectory", @"C:\PAWZ logs", "RawDataDirectory", @"C:\Raw Data", "WebDirectory", @"C:\web");
            // Values with spaces come back quoted, while C:\web does not. The dated log file name
            // is appended inside the log directory's quotes.
            Assert.Equal("-Xmx512m   -cp \"C:\\PAWZ\"\\jar\\graphallserver.jar  com.alvovel.pawz.graphall.server.ServerMain  "
                + "\"C:\\Raw Data\"  C:\\web  \"C:\\PAWZ logs\\PAWZgraphall_Java_LOG_" + DateTime.Now.ToString("ddMMMyyyyMMM") + ".txt\"  "
                + "\"C:\\PAWZ\"\\pawz-server.txt  3105  2661",
                new GraphAllControl().build_arguments("\"C:\\PAWZ\""));
        }
    }
}
