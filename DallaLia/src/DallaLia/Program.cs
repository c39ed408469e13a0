/*
 * Entry point, choosing the run mode from the command line: --forcerestart restarts the installed
 * service, --install and --uninstall run the assembly's installers, --interactive runs the service
 * inside the console, and anything else hands it to the service controller. It returns 0 on
 * success and 1 on failure.
 */
using System;
using System.Configuration.Install;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using DallaLia.Shared;

namespace DallaLia {
  internal static class Program {
    internal static DallaLia ServiceInstance;
    private static int Main(string[] args) {
      // Sets TLS 1.2 for the process's outbound HTTP calls before anything else runs.
      ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

      if (args.Contains("--forcerestart")) {
        string result = ServiceUtil.RestartService();
        // A non-empty result is treated as an error message.
        if (result != "") {
          Console.WriteLine(result);
          return 1;
        }
        return 0;
      }

      ServiceInstance = new DallaLia();
      if (args.Contains("--install") || args.Contains("--uninstall")) {
        Console.WriteLine("{0} service", args.Contains("--install") ? "Installing" : "Uninstalling");
        using (var installer = new AssemblyInstaller(typeof(DallaLia).Assembly, null)) {
          installer.UseNewContext = true;
          if (args.Contains("--install")) {
            var state = new System.Collections.Hashtable();
            try {
              installer.Install(state);
              installer.Commit(state);
              Console.WriteLine("Operation successful");
              return 0;
            } catch (Exception ex) {
              // Undoes a partial install using the same saved state.
              installer.Rollback(state);
              Console.WriteLine("Operation failed: {0}", ex.Message);
              return 1;
            }
          } else {
            try {
              installer.Uninstall(null);
              return 0;
            } catch (Exception ex) {
              Console.WriteLine("Operation failed: {0}", ex.Message);
              return 1;
            }
          }
        }
      }
      // Interactive mode returns right after OnStart; the worker's foreground thread keeps the
      // process running.
      if (args.Contains("--interactive"))
        ServiceInstance.InteractiveStart();
      else
        ServiceBase.Run(ServiceInstance);
      return 0;
    }
  }
}
