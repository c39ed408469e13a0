/*
 * Installs or updates the service when the hidden window loads, and writes its log to the temp
 * folder. It stops the running service, clears the top-level files of the Program Files install
 * folder, then writes every embedded "Components." resource there. If the service is not
 * registered, it runs the .NET installer when the registry shows an older framework, then runs
 * DallaLia.exe --install. It sets delayed autostart and two registry values, starts the service
 * and shuts the application down. The service is stopped first so its files are more likely to be
 * unlocked when they are deleted and rewritten.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Yaulw.WPF;
using Yaulw.File;


namespace Setup
{
    /// <summary>
    /// Interaction logic for HiddenMainWindow.xaml
    /// </summary>
    public partial class HiddenMainWindow : System.Windows.Window
    {
        private Yaulw.WPF.KeepHidden _keepHidden;
        LoggerQuick log;

        public HiddenMainWindow()
        {
            InitializeComponent();
            _keepHidden = new KeepHidden(this);

            // The logger is created in the constructor, so it exists before Window_Loaded writes
            // to it.
            log = new LoggerQuick(DallaLia.Constants.PROCESS_NAME, true, System.IO.Path.GetTempPath());

            _keepHidden.Show();
        }

        /// <summary>
        /// The whole setup runs in this handler on the UI thread. Nothing here asks the user
        /// anything, and failed steps are only logged.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            log.Info("***** Setup for '{0}' started at '{1}' *****", DallaLia.Constants.SERVICE_DISPLAY_NAME, DateTime.Now.ToString());
            // A failed stop does not abort setup; locked .exe and .dll files are retried by
            // DeleteWithTimeout below.
            bool success = Yaulw.Installer.Common.StopService(DallaLia.Constants.SERVICE_DISPLAY_NAME, 120);
            if (success)
                log.Info("Stopping {0} Succeeded", DallaLia.Constants.SERVICE_DISPLAY_NAME);
            else
                log.Info("Stopping {0} Failed", DallaLia.Constants.SERVICE_DISPLAY_NAME);
            // One start time is shared by all deletions. If the first locked file takes 50 s,
            // later locked files get only 10 s of the 60 s window.
            DateTime startTime = DateTime.Now;

            String destDir = Yaulw.Installer.Common.GetProgramFilesPathOnSystemWithEndSlash();
            destDir += DallaLia.Constants.FOLDER_NAME;
            if (Directory.Exists(destDir) == false)
            {
                log.Info("Creating Directory '{0}'", destDir);
                Directory.CreateDirectory(destDir);
            }
            else
            {
                DirectoryInfo di = new DirectoryInfo(destDir);
                // GetFiles is not recursive, so subfolders and their contents survive an update.
                FileInfo[] files = di.GetFiles();
                foreach (FileInfo fI in files)
                    DeleteWithTimeout(startTime, fI, 60);
            }

            String[] resourceNames = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceNames();
            foreach (String resourceName in resourceNames)
            {
                // Only resources with "Components." in their name are extracted; the text after it
                // becomes the file name, e.g. "Setup.Components.DallaLia.exe" becomes
                // "DallaLia.exe".
                int idx = resourceName.IndexOf("Components.");
                if (idx != -1)
                {
                    System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
                    if (stream != null)
                    {
                        String fileName = resourceName.Substring(idx + "Components.".Length);
                        // A failed extraction is logged but does not stop setup.
                        success = Yaulw.Installer.Common.ExtractResourceStreamToFile(stream, destDir + @"\" + fileName, true);
                        if (success)
                            log.Info("Extracting Resource '{0}' succeeded", resourceName);
                        else
                            log.Info("Extracting Resource '{0}' failed", resourceName);
                    }
                }
            }

            bool serviceExists = false;
            // ServiceController accepts a display name. Reading Status throws when no such service
            // exists, so the empty catch means "not installed".
            using (ServiceController sc = new ServiceController(DallaLia.Constants.SERVICE_DISPLAY_NAME))
            {
                try
                {
                    ServiceControllerStatus tmp = sc.Status;
                    serviceExists = true;
                }
                catch
                {
                }
            }

            // The path is built whether or not that installer was extracted.
            String ndpSetupFile = destDir + @"\" + "NDP452-KB2901907-x86-x64-AllOS-ENU.exe";
            if (serviceExists == false)
            {
                log.Info("Service {0} does not exist", DallaLia.Constants.SERVICE_DISPLAY_NAME);
                bool ndpInstalled = false;
                using (RegistryKey ndpKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                {
                    // Release must be a DWORD. A missing key, a missing value or a non-int value
                    // leaves ndpInstalled false, so the installer runs.
                    if (ndpKey != null && ndpKey.GetValue("Release") is int)
                    {
                        if ((int)ndpKey.GetValue("Release") >= 379893)
                        {
                            log.Info(".NET 4.5.2 or greater already installed (" + ((int)ndpKey.GetValue("Release")).ToString() + ")");
                            // The installer is not needed, so it is removed. As an .exe it gets 5
                            // s of retries if it is locked.
                            DeleteWithTimeout(DateTime.Now, new FileInfo(ndpSetupFile), 5);
                            ndpInstalled = true;
                        }
                    }
                    if (!ndpInstalled && ndpKey != null)
                        ndpKey.Close();

                }
                // install .NET 4.5.2
                if (!ndpInstalled)
                {
                    log.Info("Running .NET 4.5.2 installer");
                    // The installer runs quietly and without restart, with a 900 s limit (900000
                    // ms). On failure, service installation is still attempted.
                    success = RunProcessAndWait(ndpSetupFile, "/norestart /q", 900);
                    if (!success)
                    {
                        log.Error(".NET 4.5.2 installation failed.");
                    }
                    else
                    {
                        DeleteWithTimeout(DateTime.Now, new FileInfo(ndpSetupFile), 5);
                    }
                }

                // install service
                {
                    log.Info("Running service setup");
                    // The service executable registers itself. A timeout or nonzero exit is logged
                    // only.
                    success = RunProcessAndWait(destDir + @"\DallaLia.exe", "--install", 60);
                    if (!success)
                    {
                        log.Error("Service installation failed. See *.InstallLog for more info.");
                    }
                    else
                    {
                        log.Info("Service installed successfully.");
                    }
                }

            }
            else
            {
                log.Info("Service {0} already exists", DallaLia.Constants.SERVICE_DISPLAY_NAME);
                // An existing service skips both installers; the unused installer gets a 1 s
                // delete window.
                DeleteWithTimeout(DateTime.Now, new FileInfo(ndpSetupFile), 1);
            }

            // set service start delayed autostart
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\services\" + DallaLia.Constants.SERVICE_NAME, true))
            {
                // This opens the key under SERVICE_NAME, not the display name used elsewhere; if
                // the key is missing, key is null and the setting is skipped, so setup goes on.
                key?.SetValue("DelayedAutostart", 1, RegistryValueKind.DWord);
            }

            // set installed date
            Yaulw.Registry.RegKey.SetKey<DateTime>(Yaulw.Registry.HKEYRoot.LocalMachine, DallaLia.Constants.LOCAL_MACHINE_SUBKEY, DallaLia.Constants.LOCAL_MACHINE_INITIALSETUPDT, DateTime.Now);
            // This is written on every run, so an earlier true value is reset to false.
            Yaulw.Registry.RegKey.SetKey<bool>(Yaulw.Registry.HKEYRoot.LocalMachine, DallaLia.Constants.LOCAL_MACHINE_SUBKEY, DallaLia.Constants.LOCAL_MACHINE_ENABLEMANUALAUTOUPDATE, false);



            // The service is started even if installation failed, and the result is only logged.
            success = Yaulw.Installer.Common.StartService(DallaLia.Constants.SERVICE_DISPLAY_NAME);
            if (success)
                log.Info("Starting {0} Succeeded", DallaLia.Constants.SERVICE_DISPLAY_NAME);
            else
                log.Info("Starting {0} Failed", DallaLia.Constants.SERVICE_DISPLAY_NAME);

            // Shutting down ends the hidden application once setup is done.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Deletes one file. Only .exe and .dll failures are retried, once per second, until
        /// `seconds` have passed since `start`, not since this call. Other files get a single try.
        /// FileInfo.Delete does not throw for a missing file, so an absent file is logged as
        /// deleted.
        /// </summary>
        private void DeleteWithTimeout(DateTime start, FileInfo fI, int seconds)
        {
            while (true)
            {
                try
                {
                    fI.Delete();
                    log.Info("Deleting File '{0}' succeeded", fI.Name);
                    break;
                }
                catch (Exception ex)
                {
                    if (fI.Extension.ToLower() == ".exe" ||
                        fI.Extension.ToLower() == ".dll")
                    {
                        // With start at T and 60 s, a failure at T+59.5 sleeps and tries once more
                        // at about T+60.5; if that try also fails, no time is left and it gives
                        // up.
                        if (DateTime.Now.Subtract(start).TotalSeconds < seconds)
                        {
                            log.Error("Deleting File '{0}' failed, retrying ({1})", fI.Name, ex.Message);
                            System.Threading.Thread.Sleep(1000);
                            continue;
                        }
                        else
                        {
                            log.Error("Unable to delete file '{0}', this installation will be broken ({1})", fI.Name, ex.Message);
                            break;
                        }
                    }
                    else
                    {
                        log.Error("Deleting File '{0}' failed, not retrying ({1})", fI.Name, ex.Message);
                    }
                    break;
                }
            }
        }


        /// <summary>
        /// Returns true only if the process exits within `seconds` with exit code 0. On timeout the
        /// process is left running. Exceptions from Process.Start, such as a missing file, are not
        /// caught here.
        /// </summary>
        private bool RunProcessAndWait(String fspec, String args, int seconds)
        {
            System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo(fspec, args);
            startInfo.CreateNoWindow = true;
            startInfo.ErrorDialog = false;
            // CreateNoWindow only takes effect when UseShellExecute is false.
            startInfo.UseShellExecute = false;

            using System.Diagnostics.Process process = System.Diagnostics.Process.Start(startInfo);
            if (!process.WaitForExit(seconds * 1000))
            {
                log.Error("Timeout waiting for '{0}' to exit", fspec);
                return false;
            }

            return (process.ExitCode == 0);
        }

    }
}
