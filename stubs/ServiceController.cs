// Stand-in for the Windows Service Control Manager as the CLI sees it, compiled into the CLI only
// when not building on Windows. It runs the service under mono-service, with a lock file in the
// program's folder that names the service's process.
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

public class ServiceController
{
    private readonly string name;
    private readonly string folder = Path.GetDirectoryName(typeof(ServiceController).Assembly.Location);

    public ServiceController(string name)
    {
        this.name = name;
    }

    private string LockFile
    {
        get { return Path.Combine(folder, name + ".lock"); }
    }

    /// <summary>
    /// The process that the lock file names while it is a live mono-service, else 0.
    /// </summary>
    private int Pid
    {
        get
        {
            try
            {
                int pid = int.Parse(File.ReadAllText(LockFile).Trim());
                return File.ReadAllText("/proc/" + pid + "/cmdline").Contains("mono-service") ? pid : 0;
            }
            catch (System.Exception)
            {
                return 0;
            }
        }
    }

    public ServiceControllerStatus Status
    {
        get { return Pid != 0 ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped; }
    }

    public void Start()
    {
        var start = new ProcessStartInfo("mono-service", "-l:" + LockFile + " -n:" + name + " " + Path.Combine(folder, "TpdHostAgentSvc.exe"));
        start.UseShellExecute = false;
        Process.Start(start).WaitForExit();
    }

    /// <summary>
    /// Holds no handle of its own; there for the CLI's calls, as on Windows.
    /// </summary>
    public void Dispose()
    {
    }

    /// <summary>
    /// SIGTERM, on which mono-service calls the service's OnStop and ends.
    /// </summary>
    public void Stop()
    {
        int pid = Pid;
        if (pid != 0) Process.Start("kill", pid.ToString()).WaitForExit();
    }
}
