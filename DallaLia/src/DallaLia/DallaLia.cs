/*
 * Hosts the program as a Windows service, or as a console process when started interactively. The
 * constructor sets the event log and registers a handler that logs any unhandled exception.
 * OnStart loads the configuration, sets up logging, starts the auto-update timer and then runs the
 * PelraLix worker on its own thread. OnStop raises the shared Exiting flag before shutting that
 * worker down and stopping the timer. In interactive mode there is no service controller, so Stop
 * calls OnStop directly.
 */
using System;
using System.ServiceProcess;
using System.Threading;


namespace DallaLia {
  public class DallaLia : ServiceBase {
    /// <summary>
    /// Set in OnStop before the worker is shut down; volatile so threads that poll it see the
    /// change without taking a lock.
    /// </summary>
    internal static volatile bool Exiting;

    private static DallaLia s_PlutoService;

    private System.ComponentModel.IContainer components;

    public DallaLia() {
      InitializeComponent();
      EventLog.Log = "Application";
      s_PlutoService = this;
      AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
    }

    /// <summary>
    /// Hides ServiceBase.Stop. Under the service controller it asks the controller to stop, which
    /// then runs OnStop; interactively there is no controller, so OnStop is called directly.
    /// </summary>
    public new void Stop() {
      if (!Log.Interactive)
        base.Stop();
      else
        OnStop();
    }

    private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
      Log.Exception(Log.NO_CON, (Exception)e.ExceptionObject, "CurrentDomain_UnhandledException");
    }

    internal void InteractiveStart() {
      Log.Interactive = true;
      Console.WriteLine("Running in interactive mode");
      OnStart(new string[] { });
    }

    protected override void OnStart(string[] args) {
      try {
        // The configuration is loaded before the logger is set up, and its error is thrown only
        // afterwards, so the failure is written through a working logger.
        string sError = Configuration.Load(false);
        Log.Setup_Logger();
        if (sError != null) {
          throw new Exception($"Unable to load DallaLia configuration file: {sError}");
        }
        Log.Info(Log.NO_CON, "Starting Auto-Update Timer.");
        AutoUpdate.StartAutoTimer_ServiceStarted();
        // A new Thread is a foreground thread by default, so it keeps the process alive after
        // OnStart returns, including after InteractiveStart returns to Main.
        Thread thread = new Thread(() => { PelraLix.PelraLix.ThreadMain(); });
        thread.Start();
      } catch (Exception ex) {
        Log.Exception(Log.NO_CON, ex, "Unhandled exception in OnStart. Service exiting.");
        // Goes through the Stop above, so it works in both service and interactive mode.
        Stop();
      }
    }

    protected override void OnStop() {
      try {
        Exiting = true;
        PelraLix.PelraLix.Shutdown();
      } catch (Exception ex) {
        Log.Exception(Log.NO_CON, ex, "Unable to stop PelraLix");
      }
      // Kept in its own try so the timer is still stopped when the worker shutdown throws.
      try {
        AutoUpdate.StopAutoTimer_ServiceStopped();
        Log.Info(Log.NO_CON, "End Auto-Update Timer stopped.");
      } catch (Exception) {
        // ignore
      }
    }

    /// <summary>Kills the current process.</summary>
    internal static void KillCurrentProccess() {
      try {
        var process = System.Diagnostics.Process.GetCurrentProcess();
        if (process != null)
          process.Kill();
      } catch (Exception) {
        // ignore
      }
    }

    protected override void Dispose(bool disposing) {
      if (disposing && (components != null))
        components.Dispose();
      base.Dispose(disposing);
    }

    #region Component Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent() {
      ServiceName = "draleRexDallaLia";

    }

    #endregion
  }
}
