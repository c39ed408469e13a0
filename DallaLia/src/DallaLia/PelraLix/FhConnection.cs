namespace DallaLia.PelraLix
  {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Security.Authentication;
  using System.Diagnostics;
  using System.Threading;
  using System.Threading.Tasks;
  using System.Net;
  using System.Reflection;
  using System.IO;
  using global::PelraLix;
  using global::DallaLia.Model;
  using global::ELLERA.Common.Models;
  using WebSocketSharp;

  public class FhConnection: IDisposable
    {
    const int CONNECTION_RETRY_MS = 60 * 1000;               // 60 seconds
    const int MAIN_LOOP_TIMEOUT_SECS = 5 * 60;              // "heartbeat" interval - 5 minutes
    const int CLOUD_TIMEOUT_SECS = 10;                       // timeout for all cloud operations
    const int PRACTICE_SCRIPTS_RETRY_SECS = 60;              // if practice scripts fail, seconds until retry

    public FhConfigRec Cfg;                                  // Configuration for this connection
    internal Thread Thd;                                     // The thread associated with this collection
    internal FhCoreBase Impl;
    private LoopStateMgr LoopState = new LoopStateMgr();     // Encapsulates state of event loop
    private WebSocket Sock;                                  // Our current websocket, if any
    private string[] Proxy;                                  // Proxy url, user and password for every new socket, if any
    private System.Timers.Timer PingTimer;                   // Timer to generate next ping
    private System.Timers.Timer ConnectTimer;                // Timer to terminate connection process if it's taking too long
    private bool MessageReceived;                            // True if a message has been received since the last connection attempt
    private bool Connected;                                  // True if DallaLia.CONNECT has succeeded
    private bool MobileConnected;                            // True if DallaLia.MOBILE.CONNECT has succeeded
    private bool SchedConnected;                             // True if DallaLia.SCHED.CONNECT has succeeded
    private bool DralerexPlusConnected;                          // True if DallaLia.EMDSPLUS.CONNECT has succeeded
    private bool DralanoConnected;                            // True if DallaLia.DRALANO.CONNECT has succeeded
    private string ReconnectInstanceHost;                    // If non-null, the host name used for the next connection
    private int ReconnectInstanceRetries;                    // Number of times to try to reconnect to instance
    private int ReconnectInstanceDelaySecs;                  // Number of seconds to wait before trying to reconnect

    private object Lock = new object();                      // Protects next two fields
    private DateTime PendingTriggerSent = DateTime.MinValue; // Time last trigger was sent, if no response received yet
    private Dictionary<long, Action<FhMessage>> PendingResponses = new Dictionary<long, Action<FhMessage>>();  // Pending responses from cloud service messages we sent

    private static int ServiceIsRestarting = 0;              // Set to 1 once a service restart has been started

    public class MobileSession: IDisposable
      {
      internal MobileDeviceData DevData;
      internal string Identity1;
      internal Dictionary<string, LockRec> RecordLocks = new Dictionary<string, LockRec>();

      internal MobileSession(string identity1, MobileDeviceData devData)
        {
        this.DevData = devData;
        this.Identity1 = identity1;
        }

      public void Dispose()
        {
        foreach (var kv in RecordLocks)
          kv.Value.Dispose();
        RecordLocks.Clear();
        GC.SuppressFinalize(this);
        }
      }

    private Dictionary<string, MobileSession> MobileSessions = new Dictionary<string, MobileSession>();  // Mobile sessions that have been established from this connection

    internal class SchedToken
      {
      internal string UserId;                   // userId for token
      internal DateTime Expires;                // Expiration time of the token
      internal SchedToken(string userId, DateTime expires)
        {
        UserId = userId;
        Expires = expires;
        }
      }
    private Dictionary<string, SchedToken> SchedTokens = new Dictionary<string, SchedToken>();  // Scheduler tokens provided by this connection

    /// <summary> Constructed by cloud service dispatcher </summary>
    public FhConnection(FhCoreBase impl, FhConfigRec cfg)
      {
      Impl = impl;
      Cfg = cfg;
      }

    private volatile static int NextLogTag = 1;
    int _LogTag = NextLogTag++;
    public int LogTag => _LogTag;

    public void Dispose()
      {
      if (ConnectTimer != null)
        {
        ConnectTimer.Stop();
        ConnectTimer.Dispose();
        ConnectTimer = null;
        }
      if (PingTimer != null)
        {
        PingTimer.Stop();
        PingTimer.Dispose();
        PingTimer = null;
        }
      if (LoopState != null)
        {
        LoopState.Dispose();
        LoopState = null;
        }
      if (Sock != null)
        {
        if (Sock.ReadyState != WebSocketState.Closed)
          try { Sock.Close(CloseStatusCode.Normal, "FhConnection:Dispose"); }
          catch (Exception) { }
        Sock = null;
        }
      foreach (var kv in MobileSessions)
        kv.Value.Dispose();
      MobileSessions.Clear();
      GC.SuppressFinalize(this);
      }

    //---- Mobile session tracking -------------------------------------------

    /// <summary> Aggregates mobile session registration for this connection </summary>
    internal void RegisterMobileSession(string sessionId, MobileSession ses)
      {
      lock (MobileSessions)
        MobileSessions[sessionId] = ses;
      }

    /// <summary> Aggregates mobile session deregistration for this connection </summary>
    internal void DeregisterMobileSession(string sessionId)
      {
      lock (MobileSessions)
        if (MobileSessions.ContainsKey(sessionId))
          {
          MobileSessions[sessionId].Dispose();
          MobileSessions.Remove(sessionId);
          }
      }

    /// <summary> Finds a MobileSession instance by session id </summary>
    internal MobileSession GetMobileSession(string sessionId)
      {
      lock (MobileSessions)
        return MobileSessions.ContainsKey(sessionId) ? MobileSessions[sessionId] : null;
      }

    //---- Scheduler token tracking -----------------------------------------------

    /// <summary> Aggregates token registration for this connection </summary>
    internal void RegisterSchedToken(string token, DateTime expires, string userId)
      {
      lock(SchedTokens)
        {
        // Duplicate tokens are rejected with an exception, and an existing entry is never
        // overwritten.
        if (SchedTokens.ContainsKey(token)) throw new Exception($"FhConnection:RegisterSchedToken - Token '{token}' already exists");
        SchedTokens[token] = new SchedToken(userId, expires);
        }
      }

    /// <summary> Aggregates token validation for this connection </summary>
    internal string ValidateSchedToken(string schedApiKey, string token)
      {
      lock(SchedTokens)
        {
        // First, remove any expired tokens
        var killList = SchedTokens.Where(rec => rec.Value.Expires <= DateTime.Now).Select(rec => rec.Key).ToArray();
        foreach (var key in killList)
          {
          Log.Debug(LogTag, "Removing expired token {0}", key);
          SchedTokens.Remove(key);
          }

        // Make sure keys match then lookup the token
        if (String.Compare(Cfg.SchedApiKey, schedApiKey, true) != 0)
          {
          Log.Error(LogTag, "FhConnection:ValidateSchedToken - Scheduler API key doesn't match");
          return null;
          }

        if (!SchedTokens.ContainsKey(token))
          {
          Log.Error(LogTag, "FhConnection:ValidateSchedToken - invalid token '{0}'", token);
          return null;
          }

        return SchedTokens[token].UserId;
        }
      }

    //---- Trigger support --------------------------------------------------------

    /// <summary> Schedules an immediate poll for triggers </summary>
    internal void PostTrigger()
      {
      LoopState.Raise_TriggerPollTime(DateTime.Now);
      }

    /// <summary> Deletes processed trigger records older than the configured number of days, and old appointment cache records </summary>
    private void DeleteOldTriggerRecs()
      {
      using (var con = Impl.NewPracticeCon(this, true))
        using (var cmd = con.NewStmt())
          {
          DateTime oldest = DateTime.Now.AddDays(-Configuration.HL7TriggerKeepDays);
          cmd.AddPar("oldest", oldest);
          // Only records older than HL7TriggerKeepDays are deleted, and never those with status R
          // or T.
          int deleted = cmd.Exec("delete from [MSLSVC_Trigger] where [Status] not in ('R','T') and [Stamp] < " + Impl.SqlParam("oldest"));
          Log.Info(LogTag, "FhConnection:DeleteOldTriggerRecs - deleted {0} old trigger records", deleted);
          }

      int cacheDeleted = Impl.CleanupCachedAppointmentHL7(this);
      if (cacheDeleted > 0)
        Log.Info(LogTag, "FhConnection:DeleteOldTriggerRecs - deleted {0} appointment cache records", cacheDeleted);
      }

    //---- Connection support stuffs --------------- ------------------------------

    /// <summary> Encapsulates threading event signalling logic </summary>
    class LoopStateMgr : IDisposable
      {
      private volatile bool Quit = false;                    // Set true by the Raise_Quit event
      private volatile bool Ping = false;                    // Set true by the Raise_Ping event
      private System.Timers.Timer Timer = new System.Timers.Timer() { AutoReset = false };  // Used to generate any timeout raise event
      private DateTime WakeTime = DateTime.MaxValue;         // The currently expected wakeup (timeout) time
      /// <summary>
      /// Each release adds one count, so several raises between waits make Wait return several
      /// times. Extra wakes find nothing due and only log.
      /// </summary>
      private SemaphoreSlim WakeSem = new SemaphoreSlim(0, Int32.MaxValue);  // Signalled when we need to wake up
      private DateTime TryConnectionsTime = DateTime.MaxValue; // Time at which TryConnections should be run (signalled by Raise_TryConnectionsTime)
      private DateTime NextTriggerPollTime = DateTime.MaxValue;// Time to poll for triggers in local database
      public FileSystemWatcher HL7InWatcher = new FileSystemWatcher();
      public FileSystemWatcher HL7OutWatcher = new FileSystemWatcher();

      public LoopStateMgr()
        {
        Timer.Elapsed += (object s, System.Timers.ElapsedEventArgs a) =>
        {
        lock (this)
          {
          WakeTime = DateTime.MaxValue;
          WakeSem.Release();
          }
        };
        }

      public void Dispose()
        {
        if (Timer != null)
          {
          Timer.Stop();
          Timer.Dispose();
          Timer = null;
          }
        if (WakeSem != null)
          {
          WakeSem.Dispose();
          WakeSem = null;
          }
        if (HL7InWatcher != null)
          {
          HL7InWatcher.Dispose();
          HL7InWatcher = null;
          }
        if (HL7OutWatcher != null)
          {
          HL7OutWatcher.Dispose();
          HL7OutWatcher = null;
          }
        }

      public string TriggeredEventDesc()
        {
        lock (this)
          {
          string desc = "";
          if (Quit) desc += (desc == "" ? "" : ", ") + "Quit";
          // A due time counts as reached within 1 second, matching CheckReset_, so a wake that
          // fires slightly early still runs the event.
          if (NextTriggerPollTime.Subtract(DateTime.Now).TotalSeconds <= 1) desc += (desc == "" ? "" : ", ") + "Poll Triggers";
          if (TryConnectionsTime.Subtract(DateTime.Now).TotalSeconds <= 1) desc += (desc == "" ? "" : ", ") + "Connection State";
          if (Ping) desc += (desc == "" ? "" : ", ") + "Ping";
          if (desc == "") desc = "None";
          return desc;
          }
        }

      /// <summary> Check if quit has been raised </summary>
      public bool Check_Quit()
        {
        lock (this)
          return Quit;
        }

      /// <summary> Raise the quit event </summary>
      public void Raise_Quit()
        {
        lock (this)
          {
          Quit = true;
          WakeNow();
          }
        }

      /// <summary> Check if reconnect time has come/passed </summary>
      public bool CheckReset_TryConnectionsTime()
        {
        lock (this)
          {
          if (TryConnectionsTime.Subtract(DateTime.Now).TotalSeconds <= 1)
            {
            TryConnectionsTime = DateTime.MaxValue;
            return true;
            }
          return false;
          }
        }

      /// <summary> Raise the reconnect time event with the specified time </summary>
      public void Raise_TryConnectionsTime(DateTime nextRetryTime)
        {
        lock (this)
          {
          TryConnectionsTime = nextRetryTime;
          // MaxValue means nothing is scheduled; the due time is stored but the loop is not woken.
          if (nextRetryTime != DateTime.MaxValue)
            {
            double secs = nextRetryTime.Subtract(DateTime.Now).TotalSeconds;
            if (secs <= 0)
              WakeNow();
            else
              WakeIn((int)secs);
            }
          }
        }

      /// <summary> Check if trigger poll time has been reached </summary>
      public bool CheckReset_TriggerPollTime()
        {
        lock (this)
          {
          if (NextTriggerPollTime.Subtract(DateTime.Now).TotalSeconds <= 1)
            {
            NextTriggerPollTime = DateTime.MaxValue;
            return true;
            }
          return false;
          }
        }

      /// <summary> Raise the trigger poll time event with the specified time </summary>
      public void Raise_TriggerPollTime(DateTime nextPollTime)
        {
        lock (this)
          {
          NextTriggerPollTime = nextPollTime;
          if (nextPollTime != DateTime.MaxValue)
            {
            double secs = nextPollTime.Subtract(DateTime.Now).TotalSeconds;
            if (secs <= 0)
              WakeNow();
            else
              WakeIn((int)secs);
            }
          }
        }

      /// <summary> Check ping flag </summary>
      public bool CheckReset_Ping()
        {
        lock (this)
          {
          if (Ping)
            {
            Ping = false;
            return true;
            }
          return false;
          }
        }

      /// <summary> Raise ping received event </summary>
      public void Raise_Ping()
        {
        lock (this)
          {
          Ping = true;
          WakeNow();
          }
        }

      /// <summary> Wake the loop in the specified number of seconds from now  </summary>
      private void WakeIn(int secs)
        {
        lock (this)
          {
          var newWakeTime = DateTime.Now.AddSeconds(secs);
          // Only an earlier wake replaces the pending timer, so a later request never postpones a
          // sooner one. Example: a wake due in 10 s is kept when a 60 s request arrives.
          if (newWakeTime < WakeTime)
            {
            Timer.Stop();
            Timer.Interval = Math.Max(1, secs * 1000);
            WakeTime = newWakeTime;
            Timer.Start();
            }
          }
        }

      /// <summary> Wake the loop now </summary>
      private void WakeNow()
        {
        lock (this)
          {
          Timer.Stop();
          // After an immediate wake, the sooner of a future trigger poll and connection attempt is
          // re-armed on the timer, because Timer.Stop cancels it and nothing else would bring the
          // loop back on time.
          var next = NextTriggerPollTime.Subtract(DateTime.Now).TotalSeconds > 1 ? NextTriggerPollTime : DateTime.MaxValue;
          if (TryConnectionsTime < next && TryConnectionsTime.Subtract(DateTime.Now).TotalSeconds > 1)
            next = TryConnectionsTime;
          if (next != DateTime.MaxValue)
            {
            WakeTime = next;
            double secs = next.Subtract(DateTime.Now).TotalSeconds;
            Timer.Interval = secs * 1000;
            Timer.Start();
            }
          else
            WakeTime = DateTime.MaxValue;
          }
        WakeSem.Release();
        }

      /// <summary> Blocks until an event is signaled, up until the heartbeat interval </summary>
      public bool Wait()
        {
        // This returns false after 5 minutes with no signal; the loop then runs a heartbeat pass
        // anyway.
        return WakeSem.Wait(MAIN_LOOP_TIMEOUT_SECS * 1000);
        }
      }  // End of private class LoopStateMgr

    /// <summary> Called before connection is attempted </summary>
    void ConnectTimer_StartIfConfigured()
      {
      int timeoutSecs = Configuration.RestartConnectTimeoutSecs;
      // A value of 0 or less disables the watchdog, so a stuck connect is then limited only by the
      // socket's own behaviour.
      if (timeoutSecs <= 0) return;   // Not configured

      if (ConnectTimer == null)
        {
        ConnectTimer = new System.Timers.Timer();
        ConnectTimer.Interval = timeoutSecs * 1000;
        ConnectTimer.AutoReset = false;
        ConnectTimer.Elapsed += (object s, System.Timers.ElapsedEventArgs a) =>
        {
        // The exchange lets only one connection start a restart per process. In interactive mode
        // the flag is cleared again so a later timeout can log once more.
        if (Interlocked.Exchange(ref ServiceIsRestarting, 1) == 1)
          {
          Log.Debug(LogTag, "Service is already restarting");
          return;
          }
        Log.Error(LogTag, "Connect timeout ({0} seconds) exceeded, restarting service", timeoutSecs);
        if (Log.Interactive)
          {
          Log.Info(LogTag, "... NOT!  (interactive)");
          ServiceIsRestarting = 0;
          return;
          }
        // The restart is started as a new process of the same executable with --forcerestart; this
        // process is not stopped here.
        System.Diagnostics.Process.Start(Process.GetCurrentProcess().MainModule.FileName, "--forcerestart");
        };
        }
      ConnectTimer.Start();
      }

    /// <summary> Called after connection is completed </summary>
    void ConnectTimer_StopIfConfigured()
      {
      if (ConnectTimer != null && ConnectTimer.Enabled)
        ConnectTimer.Stop();
      }

    /// <summary> Creates the Sock and wires the event handlers </summary>
    private void CreateSocket(string hostNameOverride)
      {
      // The handlers are detached from the old socket so its late events cannot change the state
      // of this connection. The old socket is not closed here.
      if (Sock != null)
        {
        Sock.OnOpen -= new EventHandler(Sock_Opened);
        Sock.OnClose -= new EventHandler<CloseEventArgs>(Sock_Closed);
        Sock.OnError -= new EventHandler<WebSocketSharp.ErrorEventArgs>(Sock_Error);
        Sock.OnMessage -= new EventHandler<MessageEventArgs>(Sock_MessageReceived);
        Sock = null;
        }

      string url = Configuration.FhCloudUrl;

      if (!string.IsNullOrWhiteSpace(hostNameOverride))
        {
        UriBuilder ub = new UriBuilder(url);
        ub.Host = hostNameOverride;
        url = ub.ToString();
        }

      Sock = new WebSocket(url);
      // Only TLS 1.2 is enabled, because .NET Framework 4.5.2 does not enable it by default.
      Sock.SslConfiguration.EnabledSslProtocols = SslProtocols.Tls12;
      Sock.WaitTime = TimeSpan.FromSeconds(CLOUD_TIMEOUT_SECS);
      if (Proxy != null)
        Sock.SetProxy(Proxy[0], Proxy[1], Proxy[2]);
      Sock.OnOpen += new EventHandler(Sock_Opened);
      Sock.OnClose += new EventHandler<CloseEventArgs>(Sock_Closed);
      Sock.OnError += new EventHandler<WebSocketSharp.ErrorEventArgs>(Sock_Error);
      Sock.OnMessage += new EventHandler<MessageEventArgs>(Sock_MessageReceived);
      }

    /// <summary> Sets the proxy on the socket and keeps it for the sockets created later </summary>
    private void SetProxy(string url, string user, string password)
      {
      Proxy = new[] { url, user, password };
      Sock.SetProxy(url, user, password);
      }

    /// <summary> Connection thread body </summary>
    public void EventThread(bool runDbScripts)
      {
      Log.Info(LogTag, "EventThread started for '{0}', practice db version {1}", Cfg.ConName, Impl.GetPracticeDbVersion(this));

      if (runDbScripts)
        {
        // Scripts are retried every 60 seconds while the database is locked or a script fails. The loop sleeps in
        // 1-second steps so a quit request is noticed quickly.
        while (!LoopState.Check_Quit())
          {
          if (Impl.RunPracticeDbScripts(LogTag, Cfg.PracticeDbPath))
            break;   // Success
          Log.Error(LogTag, "Practice scripts could not all be run (a database lock or a failed script). Will retry in {0} seconds...", PRACTICE_SCRIPTS_RETRY_SECS);
          DateTime retryTime = DateTime.Now.AddSeconds(PRACTICE_SCRIPTS_RETRY_SECS);
          while (DateTime.Now < retryTime && !LoopState.Check_Quit())
            Thread.Sleep(1000);
          }
        }

      CreateSocket(null);
      DateTime lastPurgeTime = DateTime.MinValue;   // Last time we did trigger clean up

      if (!string.IsNullOrEmpty(Configuration.FhProxyUrl))
        {
        if (Configuration.FhProxyUrl.ToLower() != "none")
          {
          Log.Info(LogTag, "Using proxy override '{0}'", Configuration.FhProxyUrl);
          SetProxy(Configuration.FhProxyUrl, Configuration.FhProxyUser, Configuration.FhProxyPassword);
          }
        // else, explicitly not using a proxy, so nothing to do
        }
      else
        {
        // Check whether there's a proxy in the system settings which we should use
        var systemProxy = WebRequest.GetSystemWebProxy();
        if (systemProxy != null)
          {
          // The ws/wss scheme is mapped to http/https because the system proxy lookup works on web
          // request URIs.
          Uri wsUri = new Uri(Configuration.FhCloudUrl.Replace("ws://", "http://").Replace("wss://", "https://"));
          Uri purl = systemProxy.GetProxy(wsUri);
          // GetProxy returns the target URI itself when no proxy applies, so equality means a
          // direct connection.
          if (purl != wsUri)  // If no system proxy, it sets the proxy to the original url
            {
            var creds = CredentialCache.DefaultNetworkCredentials;  // May or may not really do anything
            Log.Info(LogTag, "Using system proxy '{0}'{1}", purl.AbsoluteUri, creds == null || String.IsNullOrEmpty(creds.UserName) ? "" : " (with credentials)");
            SetProxy(purl.AbsoluteUri, creds != null ? creds.UserName : "", creds != null ? creds.Password : "");
            }
          else
            Log.Debug(LogTag, "Default proxy returned '{0}', not using proxy", purl.ToString());
          }
        else
          Log.Error(LogTag, "No result from GetSystemWebProxy");
        }

      LoopState.Raise_TryConnectionsTime(DateTime.Now);  // Force immediate attempt to connect and API keys

      if (Cfg.HL7PollIntervalSecs <= 0)
        Log.Info(LogTag, "NOTE: Trigger poll interval not defined, so triggers won't be polled.");

      while (true)
        {
        try
          {
          Log.Debug(LogTag, "Waiting for event...");
          var eventSignaled = LoopState.Wait();

          // If quit is raised, terminate this thread
          if (LoopState.Check_Quit()) break;

          if (eventSignaled)
            Log.Debug(LogTag, "Event signaled for {0} (Events: {1})", Cfg.ConName, LoopState.TriggeredEventDesc());
          else
            Log.Debug(LogTag, "Polling {0} (Events: {1})", Cfg.ConName, LoopState.TriggeredEventDesc());

          // If a connection is required, make one
          if (Sock.ReadyState == WebSocketState.Closed || Sock.ReadyState == WebSocketState.Connecting)
            {
            if (LoopState.CheckReset_TryConnectionsTime())
              {
              Log.Info(LogTag, "Opening socket for {0}", Cfg.ConName);
              ConnectTimer_StartIfConfigured();
              Sock.Connect();
              }
            }

          // Let the connection know its established and registered
          else if (Sock.ReadyState == WebSocketState.Open)
            {
            // Each pass sends CONNECT only for APIs whose flags are clear, so a repeat call after
            // a partial failure retries just the missing ones.
            if (LoopState.CheckReset_TryConnectionsTime())
              TryConnections();   // It's our responsibility to check connection status from practice perspective

            // See if a ping is needed
            if (LoopState.CheckReset_Ping())
              {
              Log.Debug(LogTag, "Sending ping");
              var ping = FhMessage.MakeRequest("PING");
              SendAndReceive_Continue(ping, (FhMessage res) =>
              {
              if (res.Type != "OK")
                {
                Log.Error(LogTag, "Ping failed for {0}, closing socket", Cfg.ConName);
                // A failed ping, including a timeout after CLOUD_TIMEOUT_SECS, closes the socket
                // abnormally, and Sock_Closed schedules the reconnect.
                CloseSock("Ping failed", false);
                }
              }, CLOUD_TIMEOUT_SECS);
              }
            }

          // Triggers are polled only with an HL7 key and a positive interval. Without them
          // NextTriggerPollTime is never consumed, and the loop keeps waking only on the
          // heartbeat.
          if ((Cfg.DralerexPlusApiKey != "" || Cfg.DralanoApiKey != "") && Cfg.HL7PollIntervalSecs > 0)
            {
            if (LoopState.CheckReset_TriggerPollTime())
              {
              ProcessNextTrigger();

              // Delete old trigger records once per day
              if (Configuration.HL7TriggerKeepDays > 0 && (DateTime.Now.Subtract(lastPurgeTime).TotalDays > 1))
                {
                Log.Info(LogTag, "Cleaning up old trigger records");
                DeleteOldTriggerRecs();
                lastPurgeTime = DateTime.Now;
                }
              }
            }
          }
        catch (Exception ex)
          {
          Log.Exception(LogTag, ex, "EXCEPTION in EventThread");
          Thread.Sleep(5000);
          }
        }

      // Close sock if it's still open
      if (Sock.ReadyState != WebSocketState.Closed)
        {
        try { Sock.Close(CloseStatusCode.Normal, "FhConnection closing"); }
        catch (Exception ex)
          { Log.Exception(LogTag, ex, "EventThread/Sock.Close"); }
        }
      // After the loop ends the socket is dropped; Dispose then skips closing it.
      Sock = null;

      Log.Info(LogTag, "EventThread exiting for {0}", Cfg.ConName);
      }

    /// <summary> Called from another thread to kill the connection with prejudice </summary>
    public bool KillConnection(bool wait)
      {
      LoopState.Raise_Quit();
      // The join waits at most 10 seconds; false means the event thread is still running.
      if (wait && !Thd.Join(CLOUD_TIMEOUT_SECS * 1000))
        {
        Log.Error(LogTag, "KillConnection - Timeout waiting for connection to close");
        return false;
        }
      return true;
      }

    /// <summary> Called by CloudSvc message HUP </summary>
    public void CloseAndReconnectTo(string instanceHostName, int delaySecs)
      {
      ReconnectInstanceHost = instanceHostName;
      ReconnectInstanceRetries = 0;
      ReconnectInstanceDelaySecs = delaySecs;
      // The HUP state is set before Close so that Sock_Closed sees the instance host and starts
      // the instance reconnect sequence.
      Sock.Close(CloseStatusCode.Normal, "CloudSvc:HUP");
      }

    /// <summary> Returns the name of the directory for HL7 dumps.  Scratch dir plus relative subdir </summary>
    internal static string GetHL7Dir(string subdir)
      {
      // An empty HL7MessageDir turns off writing HL7 files; the subdirectory is created when
      // missing.
      if (string.IsNullOrWhiteSpace(Configuration.HL7MessageDir))
        return null;

      string path = Configuration.HL7MessageDir.Trim() + "/" + subdir;
      Directory.CreateDirectory(path);
      return path;
      }

    /// <summary> Posts a message to the cloud service to finish an HL7 update </summary>
    private void ProcessNextTrigger()
      {
      try
        {
        // First, make sure there's no trigger already pending on the cloud connection
        DateTime triggerTime;
        // Only one HL7 push is in flight at a time. While one is pending, polling repeats every
        // second until the response arrives or FhTriggerResponseTimeoutSecs passes.
        lock (Lock)
          triggerTime = PendingTriggerSent;
        if (triggerTime != DateTime.MinValue)
          {
          if (triggerTime.AddSeconds(Configuration.FhTriggerResponseTimeoutSecs) > DateTime.Now) // Timeouts are usually multi-minute
            {
            Log.Debug(LogTag, "FhConnection:ProcessNextTrigger - still waiting for response");
            LoopState.Raise_TriggerPollTime(DateTime.Now.AddSeconds(1));   // Repoll quickly to check if there are more triggers
            return;
            }
          Log.Error(LogTag, "FhConnection:ProcessNextTrigger - Response timeout exceeded");
          // Fall through and process the next trigger, anyway
          }

        var hl7OutDir = GetHL7Dir("Out");

        // When sending is on and an HL7 API is configured but not connected, nothing is fetched
        // and no poll is rescheduled. The DralerexPlus or Dralano CONNECT success re-raises the poll.
        if (Configuration.HL7SendMessages && Cfg.DralerexPlusApiKey != "" && !DralerexPlusConnected)
          {
          Log.Info(LogTag, "FhConnection:ProcessNextTrigger - Configured to send to DralerexPlus but connection isn't open; will try again when connection is established.");
          return;
          }
        if (Configuration.HL7SendMessages && Cfg.DralanoApiKey != "" && !DralanoConnected)
          {
          Log.Info(LogTag, "FhConnection:ProcessNextTrigger - Configured to send to Dralano but connection isn't open; will try again when connection is established.");
          return;
          }

        // Then, see if there's another trigger to dispatch
        var tr = Impl.GetNextTrigger(this);
        if (tr != null)
          {
          bool success = false;
          try
            {
            var hl7Msg = Impl.CreateHL7ForTrigger(this, tr);

            // Check if there's nothing to send for this trigger
            if (hl7Msg == null)
              {
              LoopState.Raise_TriggerPollTime(DateTime.Now);   // Poll immediately for next trigger
              return;
              }

            var hl7 = hl7Msg.Serialize();

            // Write the HL7 file out
            if (hl7OutDir != null)
              {
              var fileName = MakeHL7FileName(LogTag, hl7Msg);
              File.WriteAllText(hl7OutDir + "/" + fileName, hl7);
              }

            // Post it to cloud service
            if (Cfg.DralerexPlusApiKey != "" && Configuration.HL7SendMessages)
              success = SendHL7ToDralerexPlus(hl7, tr, hl7Msg.Get(0, 9, 1, 1));
            else if (Cfg.DralanoApiKey != "" && Configuration.HL7SendMessages)
              success = SendHL7ToDralano(hl7, tr, hl7Msg.Get(0, 9, 1, 1));
            else
              {
              // Just marks it delivered and moves on
              Impl.SetTriggerStatus(this, tr, TriggerRec.StatusEnum.Sent);
              success = true;
              }

            // If it is a deletion of an appointment, get rid of the corresponding message cache entry
            if (success && tr.Action == TriggerRec.ActionEnum.Delete && tr.TableType == TriggerRec.TableTypeEnum.Appointment)
              Impl.DeleteCachedHL7(this, "apptrec." + tr.KeyValue);
            }
          catch (Exception ex)
            {
            Log.Exception(LogTag, ex, "FhConnection:ProcessNextTrigger({0})", tr.Id);
            Impl.SetTriggerStatus(this, tr, TriggerRec.StatusEnum.TemporaryError, ex.Message);
            success = false;
            }

          // If success, trigger immediately to get the next one going.  Otherwise, it could be a transient error, so wait a little before retry
          if (success)
            LoopState.Raise_TriggerPollTime(DateTime.Now);
          else
            LoopState.Raise_TriggerPollTime(DateTime.Now.AddSeconds(Math.Max(PRACTICE_SCRIPTS_RETRY_SECS, Cfg.HL7PollIntervalSecs)));
          }
        else   // No trigger now so schedule next poll
          LoopState.Raise_TriggerPollTime(DateTime.Now.AddSeconds(Cfg.HL7PollIntervalSecs));
        }
      catch (Exception ex)
        {
        // The next poll is scheduled before rethrowing; without it NextTriggerPollTime would stay
        // at MaxValue and polling would stop.
        LoopState.Raise_TriggerPollTime(DateTime.Now.AddSeconds(Cfg.HL7PollIntervalSecs)); // Gotta try something, otherwise the service stops
        throw new Exception("ProcessNextTrigger - Resetting trigger poll time due to unhandled exception", ex);
        }
      }

    /// <summary> Makes the HL7 file name for logging incoming/outgoing messages </summary>
    internal static string MakeHL7FileName(int logTag, HL7Message hl7Msg)
      {

      // Determine entity id for file name
      string entityNum;

      // MSH-9.3 (message structure) selects where the entity id comes from: PID-3 for ADT_A01 and
      // DFT_P03, and the appointment id from SCH-1 for SIU_S12.
      string msgType = hl7Msg.Get(0, 9, 3, 1);

      if (msgType == "ADT_A01")
        {
        var pidSegNo = hl7Msg.FindNextSeg("PID", 0);
        if (pidSegNo == -1) entityNum = "unknown";
        else entityNum = hl7Msg.Get(pidSegNo, 3, 1, 1);
        }

      else if (msgType == "SIU_S12")
        {
        var schSegNo = hl7Msg.FindNextSeg("SCH", 0);
        if (schSegNo == -1) entityNum = "unknown";
        else
          {
          var apptKey = hl7Msg.Get(schSegNo, 1, 1, 1);
          entityNum = FhCoreBase.AppointmentMsgUtil.GetApptIdFromApptKey(logTag, apptKey).ToString();  // Convert appt key to a real int, if we can
          }
        }

      else if (msgType == "DFT_P03")
        {
        var pidSegNo = hl7Msg.FindNextSeg("PID", 0);
        if (pidSegNo == -1) entityNum = "unknown";
        else entityNum = hl7Msg.Get(pidSegNo, 3, 1, 1);
        }
      else entityNum = "unknown";

      var fromFacility = hl7Msg.Get(0, 4, 1, 1);
      if (fromFacility == "") fromFacility = "unknown";

      var toFacility = hl7Msg.Get(0, 6, 1, 1);
      if (toFacility == "") toFacility = "unknown";

      var msgControlId = hl7Msg.Get(0, 10, 1, 1);
      // A missing control id gets a GUID so that file names stay unique.
      if (msgControlId == "") msgControlId = "unknown-" + Guid.NewGuid().ToString("d");


      var illegalChars = Path.GetInvalidFileNameChars();
      var fileName = $"{fromFacility}.{toFacility}.{entityNum}.{msgControlId}.txt";
      // Characters that are invalid in file names are replaced with "_". For example,
      // "A/B.C.12.X.txt" becomes "A_B.C.12.X.txt".
      fileName = String.Join("_", fileName.Split(illegalChars));
      return fileName;
      }

    /// <summary> Sends the message to cloud service.  Returns false if failed and should be retried </summary>
    bool SendHL7ToDralerexPlus(string hl7, TriggerRec tr, string messageType)
      {
      Log.Debug(LogTag, "FhConnection:SendHL7ToDralerexPlus - Pushing id {0}, action '{1}', table '{2}', key '{3}'", tr.Id, tr.Action, tr.TableType, tr.KeyValue);

      var req = FhMessage.MakeRequest("CALVEZA.EMDSPLUS.HL7.PUSH");
      req.PushArg(messageType);
      req.PushArg(hl7);

      // Mark the trigger as pending while waiting for the response
      lock (Lock) PendingTriggerSent = DateTime.Now;
      var res = SendAndReceive_Wait(req, CLOUD_TIMEOUT_SECS);
      lock (Lock) PendingTriggerSent = DateTime.MinValue;

      if (res.Type == "OK")
        {
        Log.Debug(LogTag, "FhConnection:SendHl7ToDralerexPlus - Trigger {0} completed", tr.Id);
        Impl.SetTriggerStatus(this, tr, TriggerRec.StatusEnum.Sent);
        return true;
        }

      // A permanent ("P") error returns true, so the poll moves on at once and the trigger is not
      // retried.
      if (res.Type == "ERR" && res.ErrType == "P")
        {
        Log.Error(LogTag, "FhConnection:SendHl7ToDralerexPlus - Permanent error for trigger {2} '{0}:{1}'", res.ErrCode, res.ErrMessage, tr.Id);
        Impl.SetTriggerStatus(this, tr, TriggerRec.StatusEnum.PermanentError, res.ErrMessage);
        return true;   // We processed the trigger even though it's a permanent error
        }

      if (res.Type == "ERR")
        {
        Log.Error(LogTag, "FhConnection:SendHl7ToDralerexPlus - Requeuing {3} for error type '{0}', code '{1}', message '{2}'", res.ErrType, res.ErrCode, res.ErrMessage, tr.Id);
        Impl.SetTriggerStatus(this, tr, TriggerRec.StatusEnum.TemporaryError, res.ErrMessage);
        return false;
        }

      Log.Error(LogTag, "FhConnection:SendHl7ToDralerexPlus - Unknown response type '{0}' for {1}", res.Type, tr.Id);
      Impl.SetTriggerStatus(this, tr, TriggerRec.StatusEnum.TemporaryError, string.Format("Unknown response '{0}' from cloud service", res.Type));
      return false;
      }

    /// <summary> Sends the message to cloud service.  Returns false if failed and should be retried </summary>
    bool SendHL7ToDralano(string hl7, TriggerRec tr, string messageType)
      {
      Log.Debug(LogTag, "FhConnection:SendHL7ToDralano - Pushing id {0}, action '{1}', table '{2}', key '{3}'", tr.Id, tr.Action, tr.TableType, tr.KeyValue);

      var req = FhMessage.MakeRequest("CALVEZA.DRALANO.HL7.PUSH");
      req.PushArg(messageType);
      req.PushArg(hl7);

      // Mark the trigger as pending while waiting for the response
      lock (Lock) PendingTriggerSent = DateTime.Now;
      var res = SendAndReceive_Wait(req, CLOUD_TIMEOUT_SECS);
      lock (Lock) PendingTriggerSent = DateTime.MinValue;

      if (res.Type == "OK")
        {
        Log.Debug(LogTag, "FhConnection:SendHl7ToDralano - Trigger {0} completed", tr.Id);
        Impl.SetTriggerStatus(this, tr, TriggerRec.StatusEnum.Sent);
        return true;
        }

      if (res.Type == "ERR" && res.ErrType == "P")
        {
        Log.Error(LogTag, "FhConnection:SendHl7ToDralano - Permanent error for trigger {2} '{0}:{1}'", res.ErrCode, res.ErrMessage, tr.Id);
        Impl.SetTriggerStatus(this, tr, TriggerRec.StatusEnum.PermanentError, res.ErrMessage);
        return true;   // We processed the trigger even though it's a permanent error
        }

      if (res.Type == "ERR")
        {
        Log.Error(LogTag, "FhConnection:SendHl7ToDralano - Requeuing {3} for error type '{0}', code '{1}', message '{2}'", res.ErrType, res.ErrCode, res.ErrMessage, tr.Id);
        Impl.SetTriggerStatus(this, tr, TriggerRec.StatusEnum.TemporaryError, res.ErrMessage);
        return false;
        }

      Log.Error(LogTag, "FhConnection:SendHl7ToDralano - Unknown response type '{0}' for {1}", res.Type, tr.Id);
      Impl.SetTriggerStatus(this, tr, TriggerRec.StatusEnum.TemporaryError, string.Format("Unknown response '{0}' from cloud service", res.Type));
      return false;
      }

    /// <summary> Called via various paths to drop the connection </summary>
    private void CloseSock(string reason, bool normal)
      {
      // A null or already closed socket is left alone. A socket that is already closing will still
      // raise its own close event, so nothing more is done for it.
      if (Sock == null || Sock.ReadyState == WebSocketState.Closed)
        {
        Log.Error(LogTag, "CloseSock(reason = {0}) - Sock {1} already closed", reason, Cfg.ConName);
        return;
        }

      if (Sock.ReadyState == WebSocketState.Closing)
        {
        Log.Info(LogTag, "CloseSock(reason = {0}) - Sock {1} already closing", reason, Cfg.ConName);
        return;
        }

      // A socket still connecting or open gets the watchdog restarted before Close. If Close
      // itself hangs, the configured timeout still forces a service restart.
      if (Sock.ReadyState == WebSocketState.Connecting)
        {
        Log.Info(LogTag, "CloseSock(reason = {0}) - Sock {1} connecting, trying to close it", reason, Cfg.ConName);

        // This is to back up the ConnectTimer; Just want to make sure we don't leave it hanging forever (as oppsed to usual timeout
        // of 5 minutes).  The ConnectTimer is really the forcing function and we should expect it to go off when we're likely to
        // be stuck in Connecting state for that duration.
        ConnectTimer_StartIfConfigured();

        Sock.Close(normal ? CloseStatusCode.Normal : CloseStatusCode.Abnormal, "CALVEZA:" + reason);
        return;
        }

      if (Sock.ReadyState == WebSocketState.Open)
        {
        // This is to back up the ConnectTimer, as above
        ConnectTimer_StartIfConfigured();
        Sock.Close(normal ? CloseStatusCode.Normal : CloseStatusCode.Abnormal, "CALVEZA:" + reason);
        return;
        }
      }

    /// <summary> Event handler called by SOCK when a connection is closed </summary>
    private void Sock_Closed(object sender, CloseEventArgs e)
      {
      // The close event ends any connect attempt, so the restart watchdog is stopped. All per-API
      // connected flags are cleared so TryConnections re-registers every key on the next open.
      ConnectTimer_StopIfConfigured();

      Connected = false;
      MobileConnected = false;
      SchedConnected = false;
      DralerexPlusConnected = false;
      DralanoConnected = false;

      if (PingTimer != null)
        PingTimer.Stop();

      // Close all sessions that were established while we were connected
      lock (MobileSessions)
        {
        foreach (var kv in MobileSessions)
          kv.Value.Dispose();
        MobileSessions.Clear();
        }

      // Send CLOSED error to anyone waiting for a response
      KeyValuePair<long, Action<FhMessage>>[] pending = null;
      lock (Lock)
        pending = PendingResponses.ToArray();

      foreach (var kv in pending)
        {
        Log.Debug(LogTag, "Sock_Closed - sending CLOSED error to pending repsonse for {0}", kv.Key);
        try
          {
          // Waiters receive a temporary ("T") CLOSED error so blocked SendAndReceive_Wait calls
          // return at once instead of running out their timeout.
          kv.Value.Invoke(FhMessage.MakeError(kv.Key, "T", "CLOSED", "Socket was closed while waiting for a response"));
          }
        catch (Exception ex)
          {
          Log.Exception(LogTag, ex, "FhConnection:Sock_Closed - Ignoring exception while waking pending response");
          }

        lock (Lock)
          PendingResponses.Remove(kv.Key);
        }

      // See if we are exiting
      if (LoopState.Check_Quit() || DallaLia.Exiting)
        {
        Log.Debug(LogTag, "Sock_Closed {0} ({1})", Cfg.ConName, DallaLia.Exiting ? "service exiting" : "connection quitting");
        return;
        }

      // See if we're trying to reconnect to a specific server
      if (ReconnectInstanceHost != null)
        {
        // The counter is reset to 0 only by CloseAndReconnectTo, and Sock_Opened clears the host
        // on success. As a result it counts consecutive closes since the HUP.
        ++ReconnectInstanceRetries;

        // If retries exceeded, go back to using cloudurl config setting
        if (ReconnectInstanceRetries > 2)
          {
          Log.Info(LogTag, "Sock_Closed ({0}), reason '{1}', resetting to default host", Cfg.ConName, e.Reason);
          ReconnectInstanceHost = null;
          CreateSocket(null);
          LoopState.Raise_TryConnectionsTime(DateTime.Now.AddSeconds(Configuration.FhConnectionRetrySecs));
          return;
          }

        // If it's the first attempt, go ahead and try to connect to the old instance
        if (ReconnectInstanceRetries == 1)
          {
          Log.Info(LogTag, "Sock_Closed ({0}), reason '{1}', attempting instance connection in {2} seconds, 1st attempt", Cfg.ConName, e.Reason, ReconnectInstanceDelaySecs);
          CreateSocket(ReconnectInstanceHost);
          LoopState.Raise_TryConnectionsTime(DateTime.Now.AddSeconds(ReconnectInstanceDelaySecs));
          return;
          }

        // Failing that, re-resolve DNS for host by resetting to default host name
        Log.Info(LogTag, "Sock_Closed ({0}), reason '{1}' - attempting instance connection in {2} seconds, 2nd attempt", Cfg.ConName, e.Reason, Configuration.FhConnectionRetrySecs);
        LoopState.Raise_TryConnectionsTime(DateTime.Now.AddSeconds(Configuration.FhConnectionRetrySecs));
        return;
        }

      // If we successfully communicated the last connection, try again immediately
      if (MessageReceived)
        {
        MessageReceived = false;
        Log.Debug(LogTag, "Sock_Closed {0}, reason '{1}', retrying", Cfg.ConName, e.Reason);
        LoopState.Raise_TryConnectionsTime(DateTime.Now);
        return;
        }

      // Othwerwise, try again after the connection retry time
      Log.Debug(LogTag, "Sock_Closed {0}, reason '{1}', next connection attempt in {2} seconds", Cfg.ConName, e.Reason, Configuration.FhConnectionRetrySecs);
      LoopState.Raise_TryConnectionsTime(DateTime.Now.AddSeconds(Configuration.FhConnectionRetrySecs));
      }

    /// <summary> Event handler called by SOCK if an error occurs </summary>
    private void Sock_Error(object sender, WebSocketSharp.ErrorEventArgs e)
      {
      // An error also ends a pending connect attempt, so the watchdog is stopped before the socket
      // is closed.
      ConnectTimer_StopIfConfigured();

      Log.Error(LogTag, "Sock_Error {0}: {1}{2}", Cfg.ConName, e.Message, e.Exception == null ? "" : " (" + e.Exception.Message + ")");
      // CloseSock is called with normal set to false, so the socket is closed with an Abnormal
      // status; the close event then takes care of reconnecting.
      CloseSock("Socket error", false);
      }

    /// <summary> Event handler called by SOCK when it is opened </summary>
    private void Sock_Opened(object sender, EventArgs e)
      {
      ConnectTimer_StopIfConfigured();

      Log.Debug(LogTag, "Sock_Opened {0}", Cfg.ConName);
      // Once any socket opens, later closes go through the normal retry rules instead of the
      // instance-host sequence.
      ReconnectInstanceHost = null;  // Don't do any more special reconnects now that the main one is successful
      // Opening the socket schedules TryConnections right away, so the event loop sends the
      // CONNECT requests.
      LoopState.Raise_TryConnectionsTime(DateTime.Now);
      }

    /// <summary> Attempts to feed any open APIs </summary>
    private void TryConnections()
      {
      FhMessage req, res;
      // Any key that connects, now or on an earlier pass, sets success. If no key is connected and
      // no hard error occurred, there is nothing left to serve and the connection is killed.
      bool success = false;  // Set to true when atleast one connection succeeds
      bool hardError = false;  // Set to true if a connection fails for a different reason other than bad key
      bool wasConnected = Connected;

      // Check if the main connection, CALVEZA.CONNECT, was a success
      if (!Connected)
        {
        var pracInfo = Impl.GetPracticeInfoForCon(this);
        Util.Require(pracInfo != null, "No practice info");

        req = FhMessage.MakeRequest("CALVEZA.CONNECT");

        // A missing guid is sent as "*NEW", and the guid returned in argument 0 is stored in the
        // practice database.
        bool makeNew = (Cfg.PracticeGuid ?? "") == "";
        req.PushArg(makeNew ? "*NEW" : Cfg.PracticeGuid);
        req.PushArg(Dns.GetHostName());
        req.PushArg(pracInfo.Name);
        req.PushArg(Impl.GetProductName()[0].ToString());  // Service or console (bit of a hack)
        req.PushArg(Impl.GetProductVersion());
        req.PushArg(Assembly.GetEntryAssembly().GetName().Version.ToString());  // DallaLia version

        res = SendAndReceive_Wait(req, CLOUD_TIMEOUT_SECS);
        if (res.Type != "OK")
          {
          // BADKEY clears the guid so the next CONNECT asks for a new one. MessageReceived is set
          // to true so Sock_Closed reconnects immediately instead of waiting the retry interval.
          if (res.ErrCode == "BADKEY")
            {
            Log.Error(LogTag, "CALVEZA.CONNECT failed with BADKEY for {0}; requesting a new one", Cfg.PracticeDbPath);
            Cfg.PracticeGuid = "";
            MessageReceived = true;   // Force the connection to reset
            CloseSock("Bad practice key", true);
            return;
            }
          Log.Error(LogTag, "CALVEZA.CONNECT failed for {0} - {1}:{2}", Cfg.PracticeDbPath, res.ErrCode, res.ErrMessage);
          CloseSock("CALVEZA.CONNECT failed", true);
          return;
          }

        Log.Info(LogTag, "CALVEZA.CONNECT succeeded");

        // Cache off the practice guid in non-real-time to the db
        if (makeNew)
          {
          Cfg.PracticeGuid = res.GetArg<string>(0);
          LocalDatabase.SetPracticeGuid(Cfg.PracticeDbPath, Cfg.PracticeGuid);
          }
        else
          {
          // An existing guid must come back unchanged, compared case-insensitively; Util.Require
          // stops the connection if it does not.
          Util.Require(Cfg.PracticeGuid != "" && String.Compare(res.GetArg<string>(0), Cfg.PracticeGuid, true) == 0, "PracticeGuid mismatch");
          }

        // Setup the ping timer if not there
        if (PingTimer == null)
          {
          int pingSecs = res.GetArg<int>(1);                  // number of seconds to next ping
          var t = new System.Timers.Timer();
          t.Interval = pingSecs * 1000;
          t.AutoReset = false;
          t.Elapsed += (object s, System.Timers.ElapsedEventArgs a) => { LoopState.Raise_Ping(); };
          PingTimer = t;
          PingTimer.Start();
          }

        Connected = true;  // Don't break, fall through to the next connection, CALVEZA.SCHED.CONNECT
        }

      if (Cfg.SchedApiKey != "" && !SchedConnected)
        {
        req = FhMessage.MakeRequest("CALVEZA.SCHED.CONNECT");
        req.PushArg(Cfg.SchedApiKey);
        res = SendAndReceive_Wait(req, CLOUD_TIMEOUT_SECS);
        if (res.Type != "OK")
          {
          Log.Error(LogTag, "CALVEZA.SCHED.CONNECT failed ({0}:{1})", res.ErrCode, res.ErrMessage);
          // BADKEY removes the key from memory and from the config record, so it is never retried.
          // Other errors are hard errors that schedule a retry after FhConnectionRetrySecs.
          if (res.ErrCode == "BADKEY")
            {
            Cfg.SchedApiKey = "";
            LocalDatabase.ReadWriteCfgRec(Cfg.PracticeDbPath, rec => {    // Lambda
            rec.SchedApiKey = "";
            });
            }
          else
            hardError = true;
          }
        else
          {
          Log.Info(LogTag, "CALVEZA.SCHED.CONNECT succeeded");

          success = true;
          SchedConnected = true;

          // If cloud service has provided us a new key, then switch to it.
          if (Cfg.SchedApiKey == "*NEW")
            {
            Cfg.SchedApiKey = res.GetArg<string>(0);
            LocalDatabase.ReadWriteCfgRec(Cfg.PracticeDbPath, rec => {    // Lambda
            rec.SchedApiKey = Cfg.SchedApiKey;
            });
            }
          }
        }  // End of CALVEZA.SCHED.CONNECT
      else if (SchedConnected)
        success = true;   // It was a success the last time

      if (Cfg.DralerexPlusApiKey != "" && !DralerexPlusConnected)
        {
        req = FhMessage.MakeRequest("CALVEZA.EMDSPLUS.CONNECT");
        req.PushArg(Cfg.DralerexPlusApiKey);

        var endpoints = Configuration.DralerexPlusEndpoints;
        if (endpoints != null)
          foreach (var ep in endpoints)
            req.PushArg(string.Format("ENDPOINT {0} {1}", ep.Key, ep.Value));

        res = SendAndReceive_Wait(req, CLOUD_TIMEOUT_SECS);
        if (res.Type != "OK")
          {
          Log.Error(LogTag, "CALVEZA.EMDSPLUS.CONNECT failed ({0}:{1})", res.ErrCode, res.ErrMessage);
          if (res.ErrCode == "BADKEY")
            {
            Cfg.DralerexPlusApiKey = "";
            LocalDatabase.ReadWriteCfgRec(Cfg.PracticeDbPath, rec => {    // Lambda
            rec.DralerexPlusApiKey = "";
            });
            }
          else hardError = true;
          }
        else
          {
          Log.Info(LogTag, "CALVEZA.EMDSPLUS.CONNECT succeeded");

          success = true;
          DralerexPlusConnected = true;

          // If cloud service has provided us a new key, then switch to it.
          if (Cfg.DralerexPlusApiKey == "*NEW")
            {
            Cfg.DralerexPlusApiKey = res.GetArg<string>(0);
            LocalDatabase.ReadWriteCfgRec(Cfg.PracticeDbPath, rec => {    // Lambda
            rec.DralerexPlusApiKey = Cfg.DralerexPlusApiKey;
            });
            }

          // HL7 polling may have stopped while the link was down, because ProcessNextTrigger
          // returns early while this API is not connected; polling restarts here.
          LoopState.Raise_TriggerPollTime(DateTime.Now);   // Immediately resume HL7 polling upon reconnect
          }
        }  // End of CALVEZA.EMDSPLUS.CONNECT
      else if (DralerexPlusConnected)
        success = true;   // It was a success the last time

      if (Cfg.DralanoApiKey != "" && !DralanoConnected)
        {
        req = FhMessage.MakeRequest("CALVEZA.DRALANO.CONNECT");
        req.PushArg(Cfg.DralanoApiKey);

        var endpoints = Configuration.DralanoEndpoints;
        if (endpoints != null)
          foreach (var ep in endpoints)
            req.PushArg(string.Format("ENDPOINT {0} {1}", ep.Key, ep.Value));

        res = SendAndReceive_Wait(req, CLOUD_TIMEOUT_SECS);
        if (res.Type != "OK")
          {
          Log.Error(LogTag, "CALVEZA.DRALANO.CONNECT failed ({0}:{1})", res.ErrCode, res.ErrMessage);
          if (res.ErrCode == "BADKEY")
            {
            Cfg.DralanoApiKey = "";
            LocalDatabase.ReadWriteCfgRec(Cfg.PracticeDbPath, rec => {    // Lambda
            rec.DralanoApiKey = "";
            });
            }
          else
            hardError = true;
          }
        else
          {
          Log.Info(LogTag, "CALVEZA.DRALANO.CONNECT succeeded");

          success = true;
          DralanoConnected = true;

          // If cloud service has provided us a new key, then switch to it.
          if (Cfg.DralanoApiKey == "*NEW")
            {
            Cfg.DralanoApiKey = res.GetArg<string>(0);
            LocalDatabase.ReadWriteCfgRec(Cfg.PracticeDbPath, rec => {    // Lambda
            rec.DralanoApiKey = Cfg.DralanoApiKey;
            });
            }

          LoopState.Raise_TriggerPollTime(DateTime.Now);   // Immediately resume HL7 polling upon reconnect
          }
        }
      else if (DralanoConnected)
        success = true;   // It was a success the last time

      // Enable or disable the triggers table in the db accordingly
      if (!wasConnected)
        {
        using (var con = Impl.NewPracticeCon(this, true))
          using (var cmd = con.NewStmt())
            {
            var triggerVal = Cfg.DralerexPlusApiKey == "" && Cfg.DralanoApiKey == "" ? "0" : "1";
            if (cmd.Update("MSLSVC_GT", "*key", "triggers.enabled", "val", triggerVal) == 0)
              cmd.Insert("MSLSVC_GT", "key", "triggers.enabled", "val", triggerVal);
            }
        }


      if (Cfg.MobileApiKey != "" && !MobileConnected)
        {
        req = FhMessage.MakeRequest("CALVEZA.MOBILE.CONNECT");
        req.PushArg(Cfg.MobileApiKey);
        res = SendAndReceive_Wait(req, CLOUD_TIMEOUT_SECS);
        if (res.Type != "OK")
          {
          Log.Error(LogTag, "CALVEZA.MOBILE.CONNECT failed ({0}:{1})", res.ErrCode, res.ErrMessage);
          if (res.ErrCode == "BADKEY")
            {
            Cfg.MobileApiKey = "";
            LocalDatabase.ReadWriteCfgRec(Cfg.PracticeDbPath, rec => {    // Lambda
            rec.MobileApiKey = "";
            });
            }
          else
            hardError = true;
          }
        else
          {
          Log.Info(LogTag, "CALVEZA.MOBILE.CONNECT succeeded");
          success = true;
          MobileConnected = true;

          // If cloud service has provided us a new key, then switch to it.
          if (Cfg.MobileApiKey.StartsWith("*"))
            {
            Cfg.MobileApiKey = res.GetArg<string>(0);
            LocalDatabase.ReadWriteCfgRec(Cfg.PracticeDbPath, rec => {    // Lambda
            rec.MobileApiKey = Cfg.MobileApiKey;
            });
            }
          }
        }
      else if (MobileConnected)
        success = true;   // It was a success the last time

      if (!success)
        {
        if (hardError)
          {
          Log.Info(LogTag, "FhConnection:TryConnections - will retry in {0} seconds", Configuration.FhConnectionRetrySecs);
          LoopState.Raise_TryConnectionsTime(DateTime.Now.AddSeconds(Configuration.FhConnectionRetrySecs));
          return;
          }

        Log.Info(LogTag, "FhConnection:TryConnections - No API keys are configured for '{0}', killing connection", Cfg.PracticeDbPath);
        // The kill runs on another thread because KillConnection joins this connection's thread,
        // and this method runs on that thread.
        Task.Run(() => {
          KillConnection(true);
          NotifyConnection(LogTag, Cfg.PracticeDbPath);
        });
        return;
        }

      // Waiters blocked on this practice database path are released once at least one API is
      // connected.
      NotifyConnection(LogTag, Cfg.PracticeDbPath);

      // An API that failed for another reason than a bad key is tried again after the retry time
      if (hardError)
        LoopState.Raise_TryConnectionsTime(DateTime.Now.AddSeconds(Configuration.FhConnectionRetrySecs));
      }

    /// <summary> Called when a sock message is received </summary>
    private void Sock_MessageReceived(object sender, MessageEventArgs e)
      {
      ConnectTimer_StopIfConfigured();

      // Any received message proves the connection is progressing, so the restart watchdog started
      // before Connect is stopped first.
      var msg = FhMessage.Deserilize(e.Data);
      Log.Debug(LogTag, "Sock_MessageReceived {0} ({1})", Cfg.ConName, msg.Type);

      // Dir 'R' marks a reply to one of our requests. The continuation is removed under Lock
      // before it is invoked, so a response is delivered at most once even if a timeout races it.
      if (msg.Dir == 'R')
        {
        // This is a response to a message we sent.  Call the callback waiting for it
        try
          {
          Action<FhMessage> continuation = null;
          lock (Lock)
            if (PendingResponses.ContainsKey(msg.Id))
              {
              continuation = PendingResponses[msg.Id];
              PendingResponses.Remove(msg.Id);
              }

          if (continuation == null)
            {
            Log.Error(LogTag, "Sock_MessageReceived - Message id {0} not found in PendingResponses: {1}", msg.Id, msg.Serialize().Replace('\0', '|'));
            return;
            }

          // The continuation runs outside Lock, because SendAndReceive_Wait's callback releases a
          // semaphore that another thread may be waiting on.
          continuation(msg);
          // Only non-error replies count as proof of a working link. Sock_Closed uses
          // MessageReceived to choose between an immediate reconnect and a delayed one.
          if (msg.Type != "ERR")
            MessageReceived = true;
          }
        catch (Exception ex)
          {
          Log.Exception(LogTag, ex, "EXCEPTION while processing message response");
          }
        return;
        }


      // This is an incoming request to process a message.  Dispatch it to our handler and process the response
      try
        {
        // A null result means the handler sends nothing back for this request.
        var res = Impl.DispatchMessage(this, msg);
        if (res != null)
          Sock.Send(res.Serialize());   // We have a response for the cloud service
        MessageReceived = true;
        }
      catch (Exception ex)
        {
        Log.Exception(LogTag, ex, "EXCEPTION while processing message");
        // The innermost exception is reported to the cloud service as a permanent ("P") error
        // naming its type, instead of a wrapper exception.
        while (ex.InnerException != null)
          ex = ex.InnerException;   // Get deepest error for client
        Sock.Send(FhMessage.MakeError(msg.Id, "P", ex.GetType().Name, "Server error: {0} - {1}", ex.GetType().Name, ex.Message).Serialize());
        }
      }

    /// <summary> Sends a message to cloud server, executes the callback when the response is received </summary>
    /// <param name="msg"> The message itself </param>
    /// <param name="continueAction_"> Called when the response is received asynchronously </param>
    /// <param name="timeoutSecs"> Amount of time to wait.  If =0, no time limit. </param>
    internal void SendAndReceive_Continue(FhMessage msg, Action<FhMessage> continueAction_, int timeoutSecs = 0)
      {
      // A closed socket yields a BADSTATE error through the callback, so callers always get
      // exactly one response path and never an exception.
      if (Sock.ReadyState != WebSocketState.Open)
        {
        lock (Lock)
          if (PendingResponses.ContainsKey(msg.Id))
            PendingResponses.Remove(msg.Id);

        if (continueAction_ != null)
          continueAction_(FhMessage.MakeError(msg.Id, "T", "BADSTATE", "FhConnection:SendAndReceive_Continue - Socket is not open"));
        return;
        }

      // Concatenate any timeout to the callback supplied.  Allow the callback to be called multiple times (once by the success code path, and later by the timeout code path)
      if (PingTimer != null)
        {
        PingTimer.Stop();
        PingTimer.Start();
        }

      SemaphoreSlim waitSem = null;

      try
        {
        Action<FhMessage> continueAction;
        if (timeoutSecs > 0)
          {
          waitSem = new SemaphoreSlim(0, 1);

          // Wrap the timeout execution around the continuation action
          continueAction = (FhMessage res) =>
          {
          waitSem.Release();    // Cancel the timeout thread
          if (continueAction_ != null)
            continueAction_(res);
          };
          }
        else
          continueAction = continueAction_;

        lock (Lock)
          PendingResponses.Add(msg.Id, continueAction);

        msg.Dir = 'S';
        Sock.Send(msg.Serialize());

        // With a timeout the call blocks the sending thread; with timeoutSecs of 0 it returns
        // right after sending and the callback runs later on the receive path.
        if (timeoutSecs > 0)
          if (!waitSem.Wait(timeoutSecs * 1000))
            {
            // Timeout and invoke the callback with a timeout error response
            lock (Lock)
              if (PendingResponses.ContainsKey(msg.Id))
                PendingResponses.Remove(msg.Id);

            if (continueAction_ != null)
              continueAction_(FhMessage.MakeError(msg.Id, "T", "TIMEOUT", "SendAndReceive - timeout waiting for response to '{0}'", msg.Type));
            }
        }
      finally
        {
        // The semaphore is disposed here even if a late response later invokes the wrapper,
        // because the timeout path removes the pending entry first.
        if (waitSem != null)
          waitSem.Dispose();
        }
      }

    /// <summary> Sends a message to cloud server, waits for the response (which is returned to the caller) </summary>
    internal FhMessage SendAndReceive_Wait(FhMessage msg, int timeoutSecs)
      {
      // A timeout is required here because this call blocks; a zero timeout could hang the caller
      // forever.
      if (timeoutSecs <= 0)
        throw new ArgumentException("FhConnection:SendAndReceive_Wait - invalid timeout");

      // The BADSTATE error is returned with type "T" (temporary), so trigger senders mark the
      // trigger TemporaryError and retry later.
      if (Sock.ReadyState != WebSocketState.Open)
        return FhMessage.MakeError(msg.Id, "T", "BADSTATE", "FhConnection:SendAndReceive_Wait - Socket is not open");

      if (PingTimer != null)
        {
        PingTimer.Stop();
        PingTimer.Start();
        }

      using (SemaphoreSlim waitSem = new SemaphoreSlim(0, 1))
        {
        FhMessage res = null;
        lock (Lock)
          PendingResponses.Add(msg.Id, (FhMessage res_) =>
        {
        res = res_;
        waitSem.Release();
        });
        msg.Dir = 'S';
        Sock.Send(msg.Serialize());
        // On timeout the entry is removed under Lock so a late response finds nothing and is
        // logged as not found. If the entry is already gone, the callback ran between the wait
        // expiring and taking the lock, and the call reports the BUG error.
        if (!waitSem.Wait(timeoutSecs * 1000))
          {
          // Timeout and invoke the callback with a timeout error response
          lock (Lock)
            if (PendingResponses.ContainsKey(msg.Id))
              {
              PendingResponses.Remove(msg.Id);
              return FhMessage.MakeError(msg.Id, "T", "TIMEOUT", "FhConnection:SendAndReceive_Wait - timeout waiting for response to '{0}'", msg.Type);
              }
            else
              return FhMessage.MakeError(msg.Id, "P", "BUG", "FhConnection:SendAndReceive_Wait - timeout waiting for response to '{0}', but PendingResponses record not found!", msg.Type);
          }

        Util.Require(res != null, null);
        return res;
        }
      }

    void SendResponse(FhMessage response)
      {
      // Only replies (Dir 'R') with a positive id may be sent through this method.
      if (response.Id <= 0 || response.Dir != 'R')
        throw new Exception("SendResponse - Invalid response");
      Sock.Send(response.Serialize());
      }

    static Dictionary<string, List<SemaphoreSlim>> ConnectionNotifySems = new Dictionary<string, List<SemaphoreSlim>>();

    /// <summary> Calling thread blocks until the named connection has successfully feed the proper API keys </summary>
    internal static SemaphoreSlim GetConnectionNotifySem(string dbPath)
      {
      // Keys are lower-cased, so paths that differ only in letter case share one waiter list. Each
      // caller gets its own semaphore with a maximum count of 1.
      lock (ConnectionNotifySems)
        {
        dbPath = dbPath.ToLower();
        if (!ConnectionNotifySems.ContainsKey(dbPath.ToLower()))
          ConnectionNotifySems[dbPath] = new List<SemaphoreSlim>();

        SemaphoreSlim sem = new SemaphoreSlim(0, 1);
        ConnectionNotifySems[dbPath].Add(sem);
        return sem;
        }
      }

    /// <summary> Releases anyone waiting for the connection to be fed APIs for that practice database file </summary>
    internal static void NotifyConnection(int logTag, string dbPath)
      {
      lock (ConnectionNotifySems)
        {
        dbPath = dbPath.ToLower();
        if (ConnectionNotifySems.ContainsKey(dbPath))
          {
          foreach (var sem in ConnectionNotifySems[dbPath])
            {
            // If a waiter's semaphore is already disposed or already released, the exception is
            // logged and the other waiters are still notified.
            try
              { sem.Release(); }
            catch (Exception ex)
              {
              Log.Exception(logTag, ex, "Unable to notify for connection '{0}'", dbPath);
              }
            }
          // After notifying, the list is removed. A later caller must call GetConnectionNotifySem
          // again and will wait for the next notification.
          ConnectionNotifySems[dbPath].Clear();
          ConnectionNotifySems.Remove(dbPath);
          }
        }
      }
    }

  }
