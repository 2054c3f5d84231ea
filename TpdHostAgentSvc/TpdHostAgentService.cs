using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Threading;

using TpdHostInfo;

namespace TpdHostAgentSvc
{
  /// <summary>
  /// Handles the agent settings for the TpdHostAgentService
  /// </summary>
  public class TpdHostAgentService : ServiceBase
  {
    private BackgroundWorker Worker;
    /// <summary>
    /// Filled once in OnStart from the registry; values are boxed and cast to the expected type
    /// where they are read.
    /// </summary>
    private Dictionary<TpdHostAgentSettingaParam, object> ConfigSetting;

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

    private void InitializeComponent()
    {
      this.ServiceName = "TpdHostAgent";
    }

    private IContainer components = null;

    /// <summary>
    /// The default number of seconds between the host agent refresh of the zenteTra serial
    /// </summary>
    public int RefreshInterval = 30;


    /// <summary>
    /// The default number of seconds between the backend Agent push of the host info to zenteTra
    /// </summary>
    public int PushInterval = 0;

    /// <summary>
    /// Forces zenteTra to be polled for needed host information
    /// </summary>
    public bool bForceReceive = false;


    /// <summary>
    /// Forces the Host information to be sent to zenteTra
    /// </summary>
    public bool bForceSend = false;

    /// <summary>
    /// Toggle to force garbage collection in every worker cycle
    /// </summary>
    public bool bForceGCCollect = false;

    /// <summary>
    /// zenteTra host agent service constructor
    /// </summary>
    public TpdHostAgentService()
    {
      InitializeComponent();
    }

    /// <summary>
    /// The host agent service is started via the Service Control Manager.
    /// </summary>
    protected override void OnStart(string[] args)
    {
      // Set up a worker thread to do long running processing
      // while the service returns to service manager immediately.
      try
      {
        // Delay a bit to allow any prior code operations to complete
        // before grabbing file system or perf counters
        System.Threading.Thread.Sleep(20 * 1000);

        // Log that the service is being started
        TpdHostInfo.Log.Write(TraceLevel.Info, "TpdHostAgent starts...");

        // Getting agent settings 
        TpdHostInfo.Log.Write(TraceLevel.Info, "Reading configuration settings from Registry");
        ConfigSetting = (new TpdHostAgentSettings()).Settings;
        // Returning here leaves the service reported as running with no worker thread, so nothing
        // is ever collected or sent.
        if (ConfigSetting == null || ConfigSetting.Count == 0)
        {
          LogMyTrace.Write(TraceLevel.Minimal, "OnStart:Config Settings are empty. Aborting");
          TpdHostInfo.Log.Write(TraceLevel.Minimal, "Config Settings are empty. Aborting");
          return;
        }

        // Log a Dump of Config Settings for Diagnostics
        TpdHostInfo.Log.Write(TraceLevel.Info, "Dumping configuration settings");
        // Each value is turned into text with ToString, so a null value throws and the start is
        // abandoned through the catch below.
        foreach (TpdHostAgentSettingaParam key in ConfigSetting.Keys)
          TpdHostInfo.Log.Write(TraceLevel.Info, key.ToString() + " = " + ConfigSetting[key].ToString());

        // Setting local variables based on config settings
        int traceLevel = (int)ConfigSetting[TpdHostAgentSettingaParam.TraceLevel];
        TpdHostInfo.Log.Write(TraceLevel.Verbose, "TraceLevel is " + traceLevel);
        // Clamps the configured level into the Minimal..Verbose range before it is handed to
        // LogBase.
        if (traceLevel < (int)TraceLevel.Minimal)
        {
          TpdHostInfo.Log.Write(TraceLevel.Verbose, "Adjusing Trace level to 1");
          traceLevel = (int)TraceLevel.Minimal;
        }
        if (traceLevel > (int)TraceLevel.Verbose)
        {
          TpdHostInfo.Log.Write(TraceLevel.Verbose, "Adjusing Trace level to 5");
          traceLevel = (int)TraceLevel.Verbose;
        }
        LogBase.TraceLevel = traceLevel;
        // These casts expect int values; a missing key or a value of another type throws, the
        // catch below runs, no worker is started and the start fails.
        LogBase.MaxLogfileNumber = (int)ConfigSetting[TpdHostAgentSettingaParam.LogfileCount];
        RefreshInterval = (int)ConfigSetting[TpdHostAgentSettingaParam.RefreshInterval];
        PushInterval = (int)ConfigSetting[TpdHostAgentSettingaParam.PushInterval];

        // dump few more constants to log
        int LogfileCount = LogBase.MaxLogfileNumber;
        // Re-reads the configured value, so the line logged below shows the level before clamping.
        traceLevel = (int)ConfigSetting[TpdHostAgentSettingaParam.TraceLevel];
        string Version = (string)ConfigSetting[TpdHostAgentSettingaParam.Version];
        int BuildNumber = (int)ConfigSetting[TpdHostAgentSettingaParam.BuildNumber];

        LogMyTrace.Write(TraceLevel.Info, "OnStart: RefreshInterval = " + RefreshInterval + "; PushInterval = " + PushInterval);
        LogMyTrace.Write(TraceLevel.Info, "OnStart: LogfileCount = " + LogfileCount + "; TraceLevel = " + traceLevel);
        LogMyTrace.Write(TraceLevel.Info, "OnStart: Version = " + Version + "; BuildNumber = " + BuildNumber);

        // Based on config settings, set a reasonable Refresh and Push Interval for the agent.
        // if Pushinterval is less than Refreshinterval, raise it above Refreshinterval
        if (PushInterval < RefreshInterval && RefreshInterval != 0)
        {
          // Example: RefreshInterval 30 and PushInterval 0 give 31. With RefreshInterval 0 nothing
          // changes. Once raised, the first worker cycle uses the "*" placeholder instead of
          // querying the arrays.
          PushInterval = RefreshInterval + 1;
        }

        // Worker thread for background execution for LongRunningOp
        TpdHostInfo.Log.Write(TraceLevel.Info, "Creating background worker");

        Worker = new BackgroundWorker();
        Worker.WorkerSupportsCancellation = true;
        Worker.DoWork += new DoWorkEventHandler(Worker_DoWork);

        TpdHostInfo.Log.Write(TraceLevel.Info, "Starting background worker thread");
        // OnStart returns once the worker is queued; all collecting and sending then happens on
        // the worker thread.
        Worker.RunWorkerAsync();
      }
      catch (Exception e)
      {
        TpdHostInfo.Util.PrintException(e);
        LogMyTrace.Write(TraceLevel.Minimal, "OnStart Aborting");
        if (Worker != null) Worker.Dispose();
        throw;
      }
    }

    /// <summary>
    /// Background worker thread which maintains the main processing activity of Sending 
    /// zenteTra IQN's to the back end zenteTra Inserv(s).
    /// </summary>
    public void Worker_DoWork(object sender, DoWorkEventArgs e)
    {
      // populate HostInfo
      TpdHostInfo.TpdHostInfoHelper helper = new TpdHostInfo.TpdHostInfoHelper();
      // The intervals are copied once; later changes to the public fields are not seen, except
      // PushInterval, which is re-read when the countdown resets.
      int refreshInterval = this.RefreshInterval;
      int pushInterval = this.PushInterval;
      Dictionary<string, string> savedInfoSingleInserv = new Dictionary<string, string>();
      Dictionary<string, Dictionary<string, string>> savedInfoDict = new Dictionary<string, Dictionary<string, string>>();

      // our main thread is infinte loop, process forever
      while (true)
      {
        // create a string list to hold a list of inserv which hostinfo has changed
        List<string> infoChanged = new List<string>();

        try
        {
          //grabs and collects initial host data
          TpdHostInfo.Log.Write(TraceLevel.Verbose, "Generating hostinfo");
          Dictionary<string, string> newInfo = helper.GetHostInfo(true);

          // only for debug purpose,it is hard to test ReceiveHostInfo functionality because it takes longer than SendHostInfo
          // so if bForceReceive is true, we call ReceiveHostInfo at every cycle
          if (this.bForceReceive) pushInterval = 1;

          // pushInterval counts down by refreshInterval each cycle, and the arrays are queried
          // once it falls to one refresh period or less. Example: refresh 30 and push 100 give
          // 100, 70, 40, 10, so every fourth cycle queries and resets to 100. A zero value never
          // takes this branch.
          if (pushInterval <= refreshInterval && pushInterval != 0)
          {
            pushInterval = PushInterval;
            TpdHostInfo.Log.Write(TraceLevel.Info, "Recieving host info from inserv");
            savedInfoDict = helper.ReceiveHostInfo();
          }
          else
          {
            pushInterval = pushInterval - refreshInterval;

            // this simulates a empty hostinfo from inserv, so we'll send new hostdata for this host
            savedInfoDict.Clear();
            // "*" stands for all arrays and is paired with the info saved last cycle. On the first
            // pass that info is empty, so the comparison reports a change unless the new info is
            // also empty.
            savedInfoDict.Add("*", savedInfoSingleInserv);
          }

          // for one inserv, no push or push * 10, pushmode on more than one inserv, we cannot try get hostinfo from one inserv and 
          // use the hostdata to SendHostInfo to other inserv. In this case, we do getHostInfo for each and all inserv
          // Compare previous host info with the new one. Send the new hostinfo only if they are different
          infoChanged = HostInfoChanged(savedInfoDict, newInfo);

          TpdHostInfo.Log.Write(TraceLevel.Info, "Has HostInfo changed for " + infoChanged.Count + " InServs");

          // when HostInfo is empty on this host, no point to send complete IQN, because no filter is on
          // we'll just send INQ command to host and let inserv to bring back host information,
          // this will save bandwidth between host and inserv
          if (infoChanged.Count > 0 && helper.isFirstTime == 0)
          {
            // hostinfo has changed on host, we need to reset flag so that once receive inq, we can sendhostinfo
            // and recollect new IQN,if we don't reset sendinqflag, and reuse current collected hostinfo, we'll
            // send empty IQN because this host is not loaded with PORTGROUP module yet
            // CASE 1, host has no filter
            // CASE 2, host removes filter, now there is no filter
            TpdHostInfo.Log.Write(TraceLevel.Info, "HostInfo changed. Reset Send INQ flag. Recall GetHostInfo.");

            // force refetch all hostinfo
            helper.iSendInqCnt = 0;
            newInfo = helper.GetHostInfo(true);
          }

          // The send-to-all path is taken when forced or when the only change came from the "*"
          // placeholder. Changes found in ReceiveHostInfo results go through the per-array loop
          // below.
          if (this.bForceSend || (infoChanged.Count == 1 && (infoChanged[0].Equals("*"))))
          {
            TpdHostInfo.Log.Write(TraceLevel.Info, "Sending hostinfo to all InServs");
            if (!helper.SendHostInfo(newInfo))
            {
              LogMyTrace.Write(TraceLevel.Medium, "Worker_DoWork: Send hostinfo failed on one InServ");
              TpdHostInfo.Log.Write(TraceLevel.Medium, "Send hostinfo failed on one InServ");
            }
          }
          else
          {
            // send host info changed
            for (int j = 0; j < infoChanged.Count; ++j)
            {
              TpdHostInfo.Log.Write(TraceLevel.Info, "Sending hostinfo to InServ " + infoChanged[j]);
              helper.SendHostInfo(infoChanged[j], newInfo);
            }
          }

          // saved the new host info for next cycle
          savedInfoSingleInserv = newInfo;

          // discard cached hostinfo, so we can learn new lun info even no hostinfo changes
          helper.EmptyCache();
          // Every cycle starts without per-array info; it is refilled either from the arrays or
          // with the "*" placeholder.
          savedInfoDict.Clear();

          // run gc when forced
          if (bForceGCCollect)
          {
            TpdHostInfo.Log.Write(TraceLevel.Detail, "Starting GC collection... " + GC.GetTotalMemory(false));
            GC.Collect();
            TpdHostInfo.Log.Write(TraceLevel.Detail, "GC collection completed. " + GC.GetTotalMemory(false));
          }

          // every cycle, inquire host, host will send new hostinfo
          // wait at least refresh interval

          TpdHostInfo.Log.Write(TraceLevel.Info, "Sleeping " + refreshInterval + " seconds");
          // The interval is in seconds, so 30 becomes 30000 milliseconds.
          Thread.Sleep(refreshInterval * 1000);
          // set firstime to false
          helper.isFirstTime = 0;
        }
        catch (Exception ex)
        {
          // flush all cache memory so we still have a chance to run next cycle,
          // errors are going to be showed on inserv side, but continue for next run
          LogMyTrace.Write(TraceLevel.Minimal, "Worker_DoWork: Unexpected exception in Worker thread");
          Util.PrintException(ex);
          LogMyTrace.Write(TraceLevel.Info, "Worker_DoWork: Flush all cache and thread will continue");
          LogMyTrace.Write(TraceLevel.Info, "Worker_DoWork: Recreating TpdHostInfoHelper");

          // A fresh helper and emptied saved info make the next comparison find a change and
          // resend. The next cycle waits the refresh interval, as after a cycle that succeeds.
          helper = new TpdHostInfo.TpdHostInfoHelper();
          savedInfoSingleInserv.Clear();
          savedInfoDict.Clear();
          Thread.Sleep(refreshInterval * 1000);
        }
      }
    }

    /// <summary>
    /// Compares the current dictionary associated with a set of ZENTETRA Inserv objects 
    /// to determine if host data has changed and needs to be updated.
    /// </summary>
    /// <param name="savedInfoDict">Saved host information</param>
    /// <param name="newInfo">New Host Information received/retrieved from the collection loop</param>
    private List<string> HostInfoChanged(Dictionary<string, Dictionary<string, string>> savedInfoDict,
            Dictionary<string, string> newInfo)
    {
      // return a list of inserv serials for which the host info has been changed from previous values
      List<string> infoChanged = new List<string>();

      LogMyTrace.Write(TraceLevel.Verbose, "HostInfoChanged: checking for configuration changes");

      // saved info dict has hundreds records, each record represents a inserv
      // new hostInfo only has one inserv, we need to check each saved record
      // if any hostinfo record is different, we need to send new record to inserv
      foreach (string inservId in savedInfoDict.Keys)
      {
        // follow inserv record
        Dictionary<string, string> savedInfo = savedInfoDict[inservId];
        // A differing count marks the array changed regardless of token names, including tokens
        // starting with MSS.
        if (savedInfo.Count != newInfo.Count)
        {
          LogMyTrace.Write(TraceLevel.Verbose, "HostInfoChanged: Host detects configuration changes");
          LogMyTrace.Write(TraceLevel.Verbose, "HostInfoChanged: Token count changed, old count " + savedInfo.Count + " new count " + newInfo.Count);
          TpdHostInfo.Log.Write(TraceLevel.Verbose, "HostInfoChanged: Host detects configuration changes");
          TpdHostInfo.Log.Write(TraceLevel.Verbose, "Token count changed, old count " + savedInfo.Count + " new count " + newInfo.Count);

          infoChanged.Add(inservId);
        }
        else
        {
          // same count, check each field in saved info dict against new info
          foreach (string key in newInfo.Keys)
          {
            // MSS tokens change regularly, ignore
            if (key.StartsWith("MSS")) continue;

            // compare next saved info with new info
            string savedVal = "";
            // Only tokens not starting with MSS reach here. The first differing token adds the
            // array id once and ends the comparison for that array.
            if (!savedInfo.TryGetValue(key, out savedVal))
            {
              TpdHostInfo.Log.Write(TraceLevel.Verbose, "New token: " + key + " for InServ " + inservId);
              LogMyTrace.Write(TraceLevel.Verbose, "HostInfoChanged: New token: " + key + " for InServ " + inservId);
              infoChanged.Add(inservId);
              break;
            }
            else if (!newInfo[key].Equals(savedVal))
            {
              TpdHostInfo.Log.Write(TraceLevel.Verbose, "Value changed " + newInfo[key]);
              LogMyTrace.Write(TraceLevel.Verbose, "HostInfoChanged: Value changed " + newInfo[key]);
              infoChanged.Add(inservId);
              break;
            }
          }
        }
      }
      return infoChanged;
    }

    /// <summary>
    /// Acutal clean up of resources done upon stopping the zenteTra host agent service.
    /// </summary>
    protected override void OnStop()
    {
      try
      {
        TpdHostInfo.Log.Write(TraceLevel.Info, "Disposing Background worker");
        // Worker is null when OnStart returned before creating it.
        if (Worker != null) Worker.Dispose();
      }
      catch (Exception e)
      {
        TpdHostInfo.Util.PrintException(e);
      }
    }
  }
}
