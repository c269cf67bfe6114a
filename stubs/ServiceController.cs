// Stand-in for the Windows service manager (System.ServiceProcess.ServiceController), compiled into
// the net8.0 build off Windows. A service is a file named after it in the "services" folder of the
// working directory that holds the command running it; the process id of a started service is kept
// in "services/pids", so every program sees the same status.
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class ServiceController : IDisposable
    {
        private const string ServicesFolder = "services";

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        private string CommandFile => Path.Combine(ServicesFolder, ServiceName);
        private string PidFile => Path.Combine(ServicesFolder, "pids", ServiceName);

        public static ServiceController[] GetServices()
        {
            if (!Directory.Exists(ServicesFolder))
                return Array.Empty<ServiceController>();
            return Directory.GetFiles(ServicesFolder).Select(f => new ServiceController(Path.GetFileName(f))).ToArray();
        }

        /// <summary>
        /// The status is read from the pid file on every access, unlike the Windows class, which
        /// caches it until Refresh is called.
        /// </summary>
        public ServiceControllerStatus Status
        {
            get
            {
                if (!File.Exists(CommandFile))
                    throw new InvalidOperationException($"Dienst {ServiceName} wurde nicht gefunden.");
                return RunningProcess() != null ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            }
        }

        public void Start()
        {
            if (Status == ServiceControllerStatus.Running)
                throw new InvalidOperationException($"Dienst {ServiceName} läuft bereits.");
            var process = Process.Start(new ProcessStartInfo("/bin/sh", new[] { "-c", File.ReadAllText(CommandFile).Trim() }) { UseShellExecute = false });
            Directory.CreateDirectory(Path.GetDirectoryName(PidFile)!);
            File.WriteAllText(PidFile, process!.Id.ToString());
        }

        /// <summary>
        /// This stub kills the process tree and waits up to ten seconds, whereas the Windows class
        /// only sends the stop request and returns at once.
        /// </summary>
        public void Stop()
        {
            using var process = RunningProcess() ?? throw new InvalidOperationException($"Dienst {ServiceName} läuft nicht.");
            process.Kill(entireProcessTree: true);
            process.WaitForExit(10000);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= deadline)
                    throw new TimeoutException($"Dienst {ServiceName} hat den Status {desiredStatus} nicht erreicht.");
                Threading.Thread.Sleep(250);
            }
        }

        private Process? RunningProcess()
        {
            if (!File.Exists(PidFile) || !int.TryParse(File.ReadAllText(PidFile), out int pid))
                return null;
            try
            {
                var process = Process.GetProcessById(pid);
                if (!process.HasExited)
                    return process;
                process.Dispose();
            }
            catch (ArgumentException)
            {
                // Der Prozess existiert nicht mehr.
            }
            return null;
        }

        public void Dispose()
        {
        }
    }
}
