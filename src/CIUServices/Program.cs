/*
 * Runs as a Windows service that starts a fixed set of server executables from one folder and
 * kills them when the service stops. OnStart fills the shared process list through
 * CreateAndStartProcess, which logs each start or failure, and OnStop walks that list, so it
 * relies on OnStart having run first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace CIUServices
{
    public partial class CIUServices : ServiceBase
    {
        private const string Path = @"C:\E7770\Platform\Services\";
        /// <summary>
        /// Filled by OnStart and walked by OnStop; a process that failed to start is never added.
        /// </summary>
        private List<Process> processes;

        public CIUServices()
        {
            InitializeComponent();
            // Lets the service control manager stop the service, which then calls OnStop.
            CanStop = true;
            CanShutdown = true;
        }

        protected override void OnStart(string[] args)
        {
            processes = new List<Process>();
            // A StreamWriter opened with only a path replaces the file, so each start overwrites
            // the previous log.
            using (var log = new StreamWriter(Path + @"\Services.log"))
            {
                // Each call catches its own exceptions, so a missing executable is logged and the
                // later ones still start.
                CreateAndStartProcess(log, Path + @"tftpd32.x86.exe");
                CreateAndStartProcess(log, Path + @"Keysight.DNSServer.exe");
                CreateAndStartProcess(log, Path + @"SlimFTPd.exe");
                CreateAndStartProcess(log, Path + @"portmap.exe", "-F");
                CreateAndStartProcess(log, Path + @"unfsd.exe", "-s -d -e \"UNFS3.export\" -v \"UNFS3.vmap\"");
            }
        }

        private void CreateAndStartProcess(TextWriter log, string path, string args = "")
        {
            try
            {
                var info = string.IsNullOrEmpty(args) ? new ProcessStartInfo(path) : new ProcessStartInfo(path, args);
                GetProcessWithoutConsole(ref info);
                var process = Process.Start(info);
                if (process == null)
                {
                    // Process.Start gives null when no new process was started; nothing is logged
                    // or tracked then.
                    return;
                }

                processes.Add(process);
                log.WriteLine($"Started {path} - {process.Id}");
                // Output and error are read and dropped, so a server never blocks on a full pipe.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }
            catch (Exception ex)
            {
                log.WriteLine($@"Exception starting {path} - {ex.Message}");
            }
        }

        private static void GetProcessWithoutConsole(ref ProcessStartInfo info)
        {
            // Redirecting the standard streams requires UseShellExecute to be false.
            info.UseShellExecute = false;
            // CreateAndStartProcess reads the redirected output and error once the process has started.
            info.RedirectStandardError = true;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.CreateNoWindow = true;
            info.ErrorDialog = false;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            // Children start in the services folder, so relative file names they are given, such
            // as the unfsd export and map files, refer to it.
            info.WorkingDirectory = Path;
        }

        protected override void OnStop()
        {
            // Opening the log again replaces it, so after a stop it holds only the termination
            // lines.
            using (var log = new StreamWriter(Path + @"\Services.log"))
            {
                foreach (var process in processes)
                {
                    try
                    {
                        // A process that has already exited still gets its line here; Kill then throws
                        // and the exception is logged.
                        log.WriteLine($@"Terminating PID: {process.Id}");
                        process?.Kill();
                    }
                    catch (Exception ex)
                    {
                        log.WriteLine($@"Exception terminating process {ex.Message}");
                    }
                    // Dispose runs whether or not Kill succeeded.
                    process?.Dispose();
                }
            }
        }
    }

    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        private static void Main()
        {
            // Run blocks, handing the service to the service control manager until it ends.
            ServiceBase.Run(new ServiceBase[]
            {
                new CIUServices()
            });
        }
    }
}
