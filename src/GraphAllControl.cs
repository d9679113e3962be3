/*
 * Launches a Java server as a hidden child process, with its command line built from values under
 * a local-machine registry key, and tears it down again. start resolves the install and Java home
 * directories, gets the argument string from build_arguments, starts java with redirected stdout,
 * and then spawns two threads. One thread drains stdout and the other waits for the child to exit.
 * The child is shared through java_process and java_pid. stop kills it by pid, and monitorJava
 * stops the Windows service when the child dies unless the service is already stopping. start has
 * to run first, since the other members rely on the fields it sets.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Diagnostics;
using System.Threading;
using Microsoft.Win32;


namespace PawzGraphAll
{
    public class GraphAllControl
    {
        /// <summary>
        /// Pid of the current child, with 0 meaning none. start sets it, and stop and monitorJava
        /// reset it to 0 so that a later stop returns early.
        /// </summary>
        public int java_pid = 0;
        /// <summary>
        /// The handle is read by both background threads. It is assigned on each start and is not
        /// cleared afterwards.
        /// </summary>
        public Process java_process = null;

        /// <summary>
        /// Returns 1 when java is still running right after launch and 0 when it has already
        /// exited. Registry or Process.Start exceptions propagate to the caller.
        /// </summary>
        public int start()
        {
            EventLog eventLog1 = new EventLog();
            eventLog1.Source = "PawzGraphAllServer";
            eventLog1.Log = "Application";

            char dq = '"';
            string exefile = "";
            string javapath = "";
            RegistryKey rkey;
            rkey = Registry.LocalMachine;
            rkey = rkey.OpenSubKey(@"SOFTWARE\AlvoVel\PAWZserver");
            object odir = rkey.GetValue("InstallDirectory");
            object ojavahome = rkey.GetValue("JavaHomeDirectory");
            rkey.Close();
            string installpath = odir.ToString();
            string quotedpath;
            string trimmedpath;
            // One trailing backslash is stripped before quoting, so C:\App\ becomes "C:\App".
            // build_arguments then appends \jar\graphallserver.jar without doubling the backslash.
            if (installpath.EndsWith(@"\"))
            {
                trimmedpath = installpath.Substring(0, installpath.Length - 1);
                quotedpath = dq + trimmedpath + dq;
            }
            else
                quotedpath = dq + odir.ToString() + dq;

            if (ojavahome != null)
                javapath = ojavahome.ToString();

            int len;
            // With no JavaHomeDirectory value, the bare java.exe is left for Process.Start to find
            // on the search path.
            if (javapath.Length == 0)
                exefile = "java.exe";
            else
            {
                len = javapath.Length;
                // C:\Java\ and C:\Java both give C:\Java\bin\java.exe. A one-character home leaves
                // exefile empty and falls to the java.exe default below.
                if (len > 1)
                {
                    if (javapath[len - 1] == '\\')
                        exefile = ojavahome.ToString() + @"bin\java.exe";
                    else
                        exefile = ojavahome.ToString() + @"\bin\java.exe";
                }
            }

            if (exefile.Length == 0)
                exefile = "java.exe";

            java_pid = 0;
            string sArguments = build_arguments(quotedpath);

            eventLog1.WriteEntry("Starting...,  " + exefile + " " + sArguments, EventLogEntryType.Information, 1);

            ProcessStartInfo processStartInfo = new ProcessStartInfo(exefile);
            processStartInfo.Arguments = sArguments;
            // Because stdout is redirected, readStdOut must keep reading it, or the child can
            // block once the pipe buffer fills.
            processStartInfo.RedirectStandardOutput = true;
            processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            processStartInfo.UseShellExecute = false;

            java_process = Process.Start(processStartInfo);

            java_pid = java_process.Id;

            eventLog1.WriteEntry("Started java, pid: " + java_pid, EventLogEntryType.Information, 2);
            // This only catches a child that died in the short moment before the check. Later
            // exits are handled by monitorJava.
            if (java_process.HasExited)
            {

                eventLog1.WriteEntry("java unable to start, stopping service... " + "exit code: " + java_process.ExitCode);
                eventLog1.Close();
                eventLog1 = null;
                return 0;
            }
            eventLog1.Close();
            eventLog1 = null;

            Thread javaStdOut = new Thread(new ThreadStart(readStdOut));
            javaStdOut.Start();

            Thread monitorProc = new Thread(new ThreadStart(monitorJava));
            monitorProc.Start();
            return 1;
        }

        /// <summary>
        /// Returns 1 in every case, and outcomes are reported only through the event log. The child
        /// is looked up again by pid rather than through java_process.
        /// </summary>
        public int stop()
        {
            EventLog eventLog1 = new EventLog();
            eventLog1.Source = "PawzGraphAllServer";
            eventLog1.Log = "Application";

            // There is nothing to stop if no child was started or if monitorJava or an earlier
            // failed lookup has already reset the pid.
            if (java_pid <= 0)
            {
                return 1;
            }
            Process childproc;
            try
            {
                // GetProcessById throws when no process has this id, so a child that is already
                // gone ends up in the catch, which clears java_pid.
                childproc = Process.GetProcessById(java_pid);
                if (childproc == null)
                {
                    eventLog1.WriteEntry("Unable to stop child process, pid " + java_pid, EventLogEntryType.Warning, 6);
                    eventLog1 = null;
                    return 1;
                }
            }
            catch (Exception e)
            {
                eventLog1.WriteEntry("Unable to access child process, pid " + java_pid + " " + e.ToString(), EventLogEntryType.Warning, 6);
                java_pid = 0;
                eventLog1 = null;
                return 1;
            }

            int pid = 0;
            try
            {
                childproc.Kill();
                pid = java_pid;
                // Kill does not wait for the process to end, so half a second passes before
                // HasExited is checked.
                Thread.Sleep(500);
                if (childproc.HasExited)
                {
                    eventLog1.WriteEntry("Stopped child process, pid " + pid, EventLogEntryType.Information, 5);
                }
                else
                {
                    eventLog1.WriteEntry("Unable to stop child process, pid " + pid + " ExitCode: " + childproc.ExitCode, EventLogEntryType.Warning, 6);
                }
            }
            catch (Exception e)
            {
                eventLog1.WriteEntry("Stop process, pid " + pid + " failed,  " + e.Message, EventLogEntryType.Warning, 7);
            }
            eventLog1 = null;
            return 1;
        }


        public string build_classpath(string installpath)
        {
            string sClassPath = String.Empty;
            return sClassPath;
        }


        /// <summary>
        /// Joins the parts with spaces in a fixed order. The order is heap option, -cp and the jar,
        /// main class, raw data directory, web directory, log file, write file, receive port and
        /// send port.
        /// </summary>
        public string build_arguments(string installpath)
        {
            char dq = '"';

            string sArguments = String.Empty;
            string sJavaHeap = String.Empty;
            string sWebDirectory = String.Empty;
            string sRawDataDirectory = String.Empty;
            string sLogFile = String.Empty;
            string sWriteFile = String.Empty;

            string sGraphallServerJar;
            string sClass = "com.alvovel.pawz.graphall.server.ServerMain";

            string sReceiveDataPort = String.Empty;
            string sSendDataPort = String.Empty;

            sGraphallServerJar = installpath + "\\jar\\graphallserver.jar";

            RegistryKey rkey;
            rkey = Registry.LocalMachine;
            rkey = rkey.OpenSubKey(@"SOFTWARE\AlvoVel\PAWZserver");



            // Inserted verbatim at the front, so the value must already be a complete JVM option.
            // When it is absent, nothing precedes -cp.
            object heapValue = rkey.GetValue("Max Heap Size\\0");
            object graphallPortValue = rkey.GetValue("Port_Graphall");
            object webDirectoryValue = rkey.GetValue("WebDirectory");
            object rawDataDirectoryValue = rkey.GetValue("RawDataDirectory");
            object logDirectoryValue = rkey.GetValue("LogDirectory");
            object pawzPortValue = rkey.GetValue("Port_PAWZ");

            rkey.Close();

            if (heapValue != null)
                sJavaHeap = heapValue.ToString();

            if (rawDataDirectoryValue != null)
            {
                // Quotes the path only when a space appears after its first character, so C:\Raw
                // Data becomes "C:\Raw Data" and C:\Raw stays bare.
                if (rawDataDirectoryValue.ToString().IndexOf(' ') > 0)
                    sRawDataDirectory = dq + rawDataDirectoryValue.ToString() + dq;
                else
                    sRawDataDirectory = rawDataDirectoryValue.ToString();
            }
                
            if (webDirectoryValue != null)
            {
                if (webDirectoryValue.ToString().IndexOf(' ') > 0)
                    sWebDirectory = dq + webDirectoryValue.ToString() + dq;
                else
                    sWebDirectory = webDirectoryValue.ToString();
            }
                

            if(logDirectoryValue != null)
            {
                // The file name carries a stamp taken when the arguments are built, so each start
                // on a new day gets its own log file.
                string StartTime = string.Format("{0:ddMMMyyyyMMM}", DateTime.Now);
                sLogFile = logDirectoryValue.ToString() + "\\PAWZgraphall_Java_LOG_" + StartTime + ".txt";

                if (sLogFile.IndexOf(' ') > 0)
                    sLogFile = dq + sLogFile + dq;
            }
            else
                sLogFile = "C:\\pawz_graph_all.txt";

            
            sWriteFile = installpath + "\\pawz-server.txt";

            // When the registry has no port values, these fixed defaults are used.
            if(graphallPortValue != null)
                sReceiveDataPort = graphallPortValue.ToString();
            else
                sReceiveDataPort = "2105";

            if (pawzPortValue != null)
                sSendDataPort = pawzPortValue.ToString();
            else
                sSendDataPort = "1661";



            sArguments = sJavaHeap + "   -cp " + sGraphallServerJar + "  " + sClass + "  " + sRawDataDirectory + "  " + sWebDirectory + "  " + sLogFile + "  " + sWriteFile + "  " + sReceiveDataPort + "  " + sSendDataPort;

            return sArguments;
        }

        /// <summary>
        /// Polls every second until the child exits. If the service is Stopped or Stopping, the
        /// exit came from a service stop and only the pid is cleared. Otherwise it logs the exit
        /// and stops the service itself. Every exception is swallowed, so the thread simply ends.
        /// </summary>
        public void monitorJava()
        {
            try
            {
                while(java_process.HasExited == false)
                {
                    Thread.Sleep(1000);
                }

                if (java_process.HasExited)
                {
                    ServiceController ctrl = new ServiceController("PAWZGraphAll");
                    string status = ctrl.Status.ToString();
                    ctrl = null;
                    if (status.Equals("Stopped") || status.Equals("Stopping"))
                    {
                        java_pid = 0;
                        return;
                    }


                    EventLog eventLog1 = new EventLog();
                    eventLog1.Source = "PawzGraphAllServer";
                    eventLog1.Log = "Application";
                    eventLog1.WriteEntry("graphall child java, pid " + java_pid + " has exited. stopping service... ", EventLogEntryType.Warning, 3);
                    java_pid = 0;
                    eventLog1.Close();
                    eventLog1 = null;

                    ServiceController sc1 = new ServiceController("PAWZGraphAll");
                    sc1.Stop();
                    sc1.Close();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Reads and discards child output line by line so the redirected pipe never fills. It
        /// returns at end of stream, once the child has exited, or on any exception.
        /// </summary>
        public void readStdOut()
        {
            try
            {
                while (java_process.StandardOutput.ReadLine() != null)
                {
                    if (java_process.HasExited)
                        return;
                }
            }
            catch (Exception) { }
        }
    }
}
