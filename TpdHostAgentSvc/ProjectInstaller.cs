using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.ServiceProcess;

using TpdHostInfo;

namespace TpdHostAgentSvc
{
  /// <summary>
  /// This class provides the multiple installers availalbe to perform installation of resources.
  /// </summary>
  [RunInstaller(true)]
  public class ProjectInstaller : Installer
  {
    private IContainer components = null;
    private ServiceProcessInstaller serviceProcessInstaller1;
    private ServiceInstaller serviceInstaller1;

    /// <summary>
    /// ZENTETRA Host Explorer Project Installer constructor
    /// </summary>
    public ProjectInstaller()
    {
      this.InitializeComponent();
    }

    /// <summary>
    /// Installs all available installer components.
    /// </summary>
    /// <param name="stateSaver">A dictionary used to save information needed to perform a commit, rollback, or uninstall operation.</param>
    public override void Install(IDictionary stateSaver)
    {
      // The base call runs the service installers first, so the PATH edit below happens only after
      // the service itself is registered.
      base.Install(stateSaver);
      try
      {
        string absolutePath = Context.Parameters["assemblypath"];
        string dir = Path.GetDirectoryName(absolutePath);
        string sPath = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine);
        bool found = false;
        // Entries are compared exactly and case-sensitively, so an entry differing only in case or
        // by a trailing backslash counts as absent and the folder is appended.
        foreach (string subPath in sPath.Split(';'))
        {
          if (subPath.Equals(dir))
          {
            found = true;
            break;
          }
        }

        if (!found)
        {
          sPath = sPath + ";" + dir;
          Environment.SetEnvironmentVariable("PATH", sPath, EnvironmentVariableTarget.Machine);
        }
      }
      catch (Exception ex)
      {
        Console.WriteLine(ex.Message);
      }
    }

    /// <summary>
    /// Removes all available InstallerProject components from the system.
    /// </summary>
    /// <param name="savedState">An System.Collections.IDictionary used to restore a computer to its pre-installation state.</param>
    public override void Uninstall(IDictionary savedState)
    {
      base.Uninstall(savedState);
      try
      {
        string absolutePath = Context.Parameters["assemblypath"];
        string dir = Path.GetDirectoryName(absolutePath);
        string sPath = Environment.GetEnvironmentVariable("PATH", EnvironmentVariableTarget.Machine);
        // Empty segments are dropped, so the rewritten PATH also loses doubled or trailing
        // semicolons.
        string[] pathArray = sPath.Split(";".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
        sPath = "";
        {
          foreach (string subPath in pathArray)
          {
            if (!subPath.Equals(dir))
            {
              if (sPath != "") sPath += ";";
              sPath += subPath;
            }
          }

          // PATH is written before the log folder is deleted, so when the delete throws because
          // the folder is missing, PATH is still updated.
          Environment.SetEnvironmentVariable("PATH", sPath, EnvironmentVariableTarget.Machine);

          //Now also delete the log directory because we installed it under assembly directory and now need to 
          //make sure that the assembly directory can be removed properly, also to clean up the files
          Directory.Delete(dir + @"\log", true);
        }
      }
      catch (Exception ex)
      {
        Console.WriteLine(ex.Message);
      }
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// The ServiceName set here must stay equal to the one TpdHostAgentService sets for itself.
    /// </summary>
    private void InitializeComponent()
    {
      this.serviceProcessInstaller1 = new ServiceProcessInstaller();
      this.serviceInstaller1 = new ServiceInstaller();
      // 
      // serviceProcessInstaller1
      // 
      this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
      this.serviceProcessInstaller1.Password = null;
      this.serviceProcessInstaller1.Username = null;
      // 
      // serviceInstaller1
      // 
      this.serviceInstaller1.Description = "DRARORO ZENTETRA Host Explorer ";
      this.serviceInstaller1.DisplayName = "DRARORO ZENTETRA Host Explorer";
      this.serviceInstaller1.ServiceName = "TpdHostAgent";
      this.serviceInstaller1.StartType = ServiceStartMode.Automatic;
      // 
      // ProjectInstaller
      // 
      this.Installers.AddRange(new Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});
    }
  }
}
