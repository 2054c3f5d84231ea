using System.ServiceProcess;

namespace TpdHostAgentSvc
{
  /// <summary>
  /// This is the Main class and File for the TpdHostAgentSvc Windows Service intended to handle
  /// installation, start, stop, continue and uninstall and includes:
  /// </summary>
  static class Program
  {
    /// <summary>
    /// This main function is used as the point of entry into the service since it was 
    /// created as a Windows Sytem service based on ServiceBase. This method is used to 
    /// create and start a ServiceBase to hand service state request such as installation or removal.
    /// </summary>
    static void Main()
    {
      ServiceBase[] ServicesToRun;
      ServicesToRun = new ServiceBase[]
          {
                new TpdHostAgentService()
          };
      // Run blocks until the service stops; the process is meant to be started by the Service
      // Control Manager rather than from a console.
      ServiceBase.Run(ServicesToRun);
    }
  }
}
