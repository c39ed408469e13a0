/*
 * Keeps the running service and the files beside it up to date from an online source. A timer
 * armed at service start calls AutoUpdateHandler, which calls TryToUpdateIfNeeded inside a 2 to 6
 * am local window, or on every tick when the manual registry setting is on. TryToUpdateIfNeeded
 * checks a stored last-update stamp and hands off to LaunchUpdateThread, which runs
 * CheckForUpdatesAndUpdate on a worker thread or inline. Each check first refreshes the single
 * files listed next to the setup download. It then compares the online version with the entry
 * assembly's version and, if the online one is newer within the same major version, downloads the
 * setup program to MiniSetupFileNameNPath and passes it to PSetupSpwan. MiniSetupFileNameNPath is
 * fixed at service start, and OnlineVersion is set by the version comparison and read when the
 * update is logged.
 */
using System;
using System.Linq;
using System.Threading;
using System.IO;
using Yaulw.File;
using Yaulw.Thread;

namespace DallaLia
{
    internal static class AutoUpdate
    {
        /// <summary>
        /// Default number of minutes between timer ticks (150 minutes is 9,000,000 ms when handed
        /// to the timer), and the fallback when the registry interval is out of range.
        /// </summary>
        private static int AUTO_CHECK_INTERVAL_IN_MINUTES = 150;
        /// <summary>
        /// Read from the registry at service start; when true, every tick runs a check, with no
        /// time-of-day window and no once-a-day stamp test.
        /// </summary>
        static bool ENABLE_MANUAL_AUTO_UPDATE = false;
        /// <summary>
        /// Holds the time of the last successful setup download as text under the name "update";
        /// GetLastUpdated reads it and SetLastUpdated writes it.
        /// </summary>
        static Yaulw.File.ISReadWrite s_ISReadWrite = new Yaulw.File.ISReadWrite("update");
        /// <summary>
        /// Null until StartAutoTimer_ServiceStarted runs; StopAutoTimer_ServiceStopped stops it and
        /// clears it.
        /// </summary>
        private static Yaulw.Thread.SingleThreadTimer timer = null;

        /// <summary>
        /// Carries the start delay, already converted to milliseconds, into the worker thread.
        /// </summary>
        private class UpdateThreadParams
        {
            public int nDelay;
        };

        /// <summary>
        /// Version read online by the latest comparison; IsLocalServiceVersionOutOfDate returns
        /// true only after setting it to a non-null value.
        /// </summary>
        static System.Version OnlineVersion = null;
        /// <summary>
        /// Download target for the setup program in the temp folder; service start may replace it
        /// with a numbered name such as SetupMini1.exe.
        /// </summary>
        static String MiniSetupFileNameNPath = Yaulw.Tools.PathNaming.PathEndsWithSlash(System.IO.Path.GetTempPath()) + "SetupMini.exe";

        /// <summary>
        /// nDelay is in seconds: a negative value becomes 15, and zero runs the check inline on the
        /// caller's thread. With bCheckDTStamp the check starts only when the stored stamp is at
        /// least one day old. A missing or unreadable stamp reads as DateTime.MinValue, so the
        /// first check always goes ahead.
        /// </summary>
        internal static void TryToUpdateIfNeeded(int nDelay, bool bCheckDTStamp)
        {
            if (nDelay < 0)
                nDelay = 15;
            
            Log.Info(Log.NO_CON, "TryToUpdateIfNeeded called at {0} with delay {1} and CheckDT {2}", DateTime.Now.ToLongTimeString(), nDelay.ToString(), bCheckDTStamp);
            if (bCheckDTStamp)
            {
                DateTime last_update_dt = GetLastUpdated();
                if ((System.DateTime.Now - last_update_dt).TotalDays >= 1)
                {
                    Log.Info(Log.NO_CON, "LaunchUpdateThread called with Delay {0}", nDelay);
                    LaunchUpdateThread(nDelay);
                }
            }
            else
            {
                Log.Info(Log.NO_CON, "LaunchUpdateThread called with Delay {0}", nDelay);
                LaunchUpdateThread(nDelay);
            }
        }

        /// <summary>
        /// This should be called only on service start!
        /// </summary>
        internal static void StartAutoTimer_ServiceStarted()
        {
            // First delete any stale CALVEZA update file (so it doesn't cause confusion with updater)
            // Try SetupMini.exe, SetupMini1.exe, SetupMini2.exe, etc. until there are no more files to try
            Exception lastDeleteException = null;
            string fileToDelete = MiniSetupFileNameNPath;
            // Looks for the first name, from SetupMini.exe then SetupMini1.exe up to
            // SetupMini99.exe, that is either absent or can be deleted. A missing file or a
            // successful delete stops the loop; a failed delete moves on to the next number.
            for (int n = 0; n < 100; n++)
            {
                if (n > 0)
                    fileToDelete = MiniSetupFileNameNPath.Substring(0, MiniSetupFileNameNPath.Length - 4) + n.ToString() + ".exe";

                // Stop trying if there are no more files to try
                if (!File.Exists(fileToDelete))
                    break;

                // Try to delete the file
                try
                {
                    Log.Info(Log.NO_CON, "Deleting {0}", fileToDelete);
                    File.Delete(fileToDelete);
                }
                catch (Exception dex)
                {
                    Log.Error(Log.NO_CON, "{0}", dex.Message);
                    lastDeleteException = dex;
                    continue;
                }

                // Remember the file that was successfully deleted, for the next update attempt
                break;
            }

            // If we couldn't delete any files, then give up.
            if (File.Exists(fileToDelete))
            {
                // Reached when the loop ends on a name that still exists, meaning all 100 names
                // existed and the last one could not be deleted; service start then fails,
                // reporting that file and the last delete error.
                throw new Exception(string.Format("AutoUpdate:StartAutoTimer_ServiceStarted - can't delete '{0}' ({1})", fileToDelete, lastDeleteException == null ? "?" : lastDeleteException.Message));
            }

            // Remember the file that was successfully deleted, for the next update attempt
            MiniSetupFileNameNPath = fileToDelete;

            // Check for an update shortly after start
            DateTime installDt = Yaulw.Registry.RegKey.GetKey(Yaulw.Registry.HKEYRoot.LocalMachine, "Software\\DallaLia", "InitialSetup", DateTime.MinValue);
            TimeSpan installSpan = DateTime.Now - installDt;
            // The first check runs 60 seconds after start on a worker thread and ignores the
            // stamp, so every restart checks.
            TryToUpdateIfNeeded(60, false);

            // SET up the timer to keep pinging for update info
            ENABLE_MANUAL_AUTO_UPDATE = Yaulw.Registry.RegKey.GetKey(Yaulw.Registry.HKEYRoot.LocalMachine, "Software\\DallaLia", "EnableManualAutoUpdates", false);
            // The registry interval is used only when manual mode is on and the value is between 1
            // and 1440 minutes (one day). Otherwise manual mode is turned back off and 150 minutes
            // is used.
            int autoUpdateDelay = AUTO_CHECK_INTERVAL_IN_MINUTES;
            if (ENABLE_MANUAL_AUTO_UPDATE)
            {
                autoUpdateDelay = Yaulw.Registry.RegKey.GetKey(Yaulw.Registry.HKEYRoot.LocalMachine, "Software\\DallaLia", "ManualAutoUpdateInterval", AUTO_CHECK_INTERVAL_IN_MINUTES);
                if (autoUpdateDelay < 1 || autoUpdateDelay > 1440)
                {
                    ENABLE_MANUAL_AUTO_UPDATE = false;
                    autoUpdateDelay = AUTO_CHECK_INTERVAL_IN_MINUTES;
                }
            }
            // Converts minutes to milliseconds for the timer, so 30 becomes 1,800,000;
            // AutoUpdateHandler runs on each tick.
            timer = new SingleThreadTimer(AutoUpdateHandler, (uint)TimeSpan.FromMinutes(autoUpdateDelay).TotalMilliseconds, true);
        }

        internal static void StopAutoTimer_ServiceStopped()
        {
            if (timer != null)
            {
                // Clearing the field lets a later StartAutoTimer_ServiceStarted create a new
                // timer.
                timer.Stop();
                timer = null;
            }
        }

        internal static System.Version FetchOnlineVerion()
        {
            string onlinedVersion = Yaulw.Net.WCHelper.ScreenScrapeFromURL(Configuration.CHECK_VERSION_URL);
            if (!string.IsNullOrEmpty(onlinedVersion))
            {
                onlinedVersion = onlinedVersion.Replace("\n", "");
                onlinedVersion = onlinedVersion.Replace("\r", "");
                onlinedVersion = onlinedVersion.Trim();
                try
                {
                    return new System.Version(onlinedVersion);
                }
                catch (Exception ex)
                {
                    Log.Error(Log.NO_CON, "The url:{0} to check the service version could not be parsed: {1}", Configuration.CHECK_VERSION_URL, ex.Message);
                }
            }
            else
            {
                Log.Error(Log.NO_CON, "The url:{0} to check the service version could not be accessed", Configuration.CHECK_VERSION_URL);
            }
            return null;
        }

        internal static bool IsLocalServiceVersionOutOfDate()
        {
            OnlineVersion = FetchOnlineVerion();
            System.Version aboutToBecomeOldVersion = Yaulw.Assembly.AssemblyW.GetAssemblyVersion(Yaulw.Assembly.AssemblyW.AssemblyST.EntryAssemblyInfo);
            if ((OnlineVersion != null) && (aboutToBecomeOldVersion != null))
            {
                if ((OnlineVersion.Major == aboutToBecomeOldVersion.Major) && (OnlineVersion > aboutToBecomeOldVersion))
                {
                    Log.Info(Log.NO_CON, "Newer CALVEZA Service Found Online");
                    return true;
                }
                else
                {
                    Log.Info(Log.NO_CON, "CALVEZA Service is already up to date");
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// TotalHours between 2 and 6 inclusive covers 02:00 up to exactly 06:00 local time. Inside
        /// that window the stamp test applies, so ticks skip checking for a day after a setup
        /// download; in manual mode every tick checks. The delay of 0 runs the whole check on the
        /// timer's own thread.
        /// </summary>
        private static void AutoUpdateHandler(object sender, SingleThreadTimer.STElapsedEventArgs e)
        {
            DateTime signalTimeLocal = e.SignalTime.ToLocalTime();
            TimeSpan todayLocal = signalTimeLocal.TimeOfDay;
            bool isBetweenAutoHours2to6am = (todayLocal.TotalHours >= 2 && todayLocal.TotalHours <= 6);
            if (isBetweenAutoHours2to6am || ENABLE_MANUAL_AUTO_UPDATE)
            {
                TryToUpdateIfNeeded(0, !ENABLE_MANUAL_AUTO_UPDATE);
            }
        }

        /// <summary>
        /// Parses the stored text with DateTime.TryParse in the same culture that SetLastUpdated's
        /// ToString used; empty or unparseable text gives DateTime.MinValue.
        /// </summary>
        private static DateTime GetLastUpdated()
        {
            string dtI = s_ISReadWrite.ReadFromIS();
            DateTime temp = DateTime.MinValue;
            if (!string.IsNullOrEmpty(dtI) && DateTime.TryParse(dtI, out temp))
            {
                return temp;
            }
            return DateTime.MinValue;
        }

        private static void SetLastUpdated(DateTime dt)
        {
            s_ISReadWrite.WriteToIS(dt.ToString());
        }

        /// <summary>
        /// Do not call this from CALVEZA! use LaunchUpdateThread(int nDelayInSeconds) instead.
        /// </summary>
        /// <param name="o"></param>
        private static void CheckForUpdatesAndUpdate(object o)
        {
            // The delay arrives in milliseconds, because LaunchUpdateThread converts it from
            // seconds; a null argument means there is no wait.
            int nDelay = 0; //milliseconds
            if (o != null)
            {
                UpdateThreadParams tstart = (UpdateThreadParams)o;
                nDelay = tstart.nDelay;
            }
            Log.Info(Log.NO_CON, "CheckForUpdatesAndUpdate called with nDelay {0}", nDelay);
            if (nDelay > 0)
            {
                System.Threading.Thread.Sleep(nDelay);
            }

	        // File refreshes run on every check, before the version comparison and whatever its
	        // result; they catch and log their own failures.
	        CheckForFileUpdates();

            if (IsLocalServiceVersionOutOfDate())
            {
                String destinationPath = MiniSetupFileNameNPath; //temp dir/*.exe
                if (Yaulw.Net.WCHelper.DownloadFileFromURL(Configuration.DOWNLOAD_MINISETUP_URL, destinationPath, true))
                {
                    if (File.Exists(destinationPath))
                    {
                        // The stamp is written before the setup starts, so stamp-checked calls
                        // skip for the next day whatever the spawned setup does.
                        SetLastUpdated(System.DateTime.Now);
                        Log.Info(Log.NO_CON, "Updating to newer Service '{0}' via '{1}'", OnlineVersion.ToString(), destinationPath);
                        Yaulw.Installer.Common.PSetupSpwan(destinationPath, "", false);
                    }
                    else
                    {
                        Log.Info(Log.NO_CON, "Failed to download the file to update the service, please download and install manually: '{0}'", Configuration.DOWNLOAD_MINISETUP_URL);
                    }
                }
            }
        }

	    // File update list
	    private static void CheckForFileUpdates()
	    {
		    try
		    {
			    // Single files are fetched from the folder of the setup download URL, which is
			    // everything up to and including the last '/'; for example, …/dl/SetupMini.exe
			    // gives …/dl/.
			    int n = Configuration.DOWNLOAD_MINISETUP_URL.LastIndexOf('/');
			    string baseurl = Configuration.DOWNLOAD_MINISETUP_URL.Substring(0, n + 1);

			    // Get app path
			    string appPath = System.Reflection.Assembly.GetEntryAssembly().Location;	// the main module is Mono itself under Mono
			    n = appPath.LastIndexOfAny(new[] { '\\', '/' });
			    // Keeps the trailing separator so that relative names from the list can be
			    // appended.
			    appPath = appPath.Substring(0, n + 1);

			    using (System.Net.WebClient webc = new System.Net.WebClient())
			    {
				    // Each FileList.txt line holds "<version> <relative file>" separated by one
				    // space. A malformed line, or a target that resolves outside the application
				    // folder, throws to the outer catch, which ends the pass and leaves the later
				    // lines unprocessed.
				    string fileList = webc.DownloadString(baseurl + "FileList.txt");
				    if (String.IsNullOrWhiteSpace(fileList))
					    throw new Exception("Unable to get filelist");

				    // Trim drops the final line break; a '\r' left at the end of any line is
				    // removed by the Trim on each part.
				    string[] files = fileList.Trim().Split('\n');
				    foreach (string line in files)
				    {
					    string[] parts = line.Split(' ');
					    if (parts.Length != 2)
						    throw new Exception(string.Format("Invalid line in filelist: '{0}'", line));

					    string newver = parts[0].Trim();
					    string file = parts[1].Trim();
					    if (newver == "" || file == "")
						    throw new Exception(string.Format("Invalid line in filelist: '{0}'", line));

					    // GetFullPath resolves ".." segments before the prefix test, so a name
					    // such as ..\x.dll is refused.
					    string targetPath = Path.GetFullPath(Path.Combine(appPath, file));
					    if (!targetPath.StartsWith(Path.GetFullPath(appPath), StringComparison.OrdinalIgnoreCase))
						    throw new Exception(string.Format("Invalid line in filelist: '{0}'", line));

					    string oldver = "?";

					    bool download = false;
					    if (!File.Exists(targetPath))
						    download = true;
					    else if (newver.Contains("."))
					    {
						    // Get version from EXE
						    oldver = System.Diagnostics.FileVersionInfo.GetVersionInfo(targetPath).FileVersion;
						    download = String.IsNullOrWhiteSpace(oldver) || Version.Parse(oldver) < Version.Parse(newver);
					    }
					    else
					    {
						    // Compare dates
						    long dttimestamp = System.IO.File.GetLastWriteTimeUtc(targetPath).Ticks / TimeSpan.TicksPerMinute;
						    oldver = dttimestamp.ToString();
						    // Any other version is a whole number of minutes counted from DateTime
						    // tick zero. It is compared with the file's UTC last-write time cut
						    // down to minutes, and the file is downloaded only if that time is
						    // older.
						    download = dttimestamp < Int64.Parse(newver);
					    }

					    if (download)
					    {
						    try
						    {
							    Log.Info(Log.NO_CON, "Updating file '{0}' (old = {1}, new = {2})", file, oldver, newver);
							    // A failure here is logged, and the loop carries on with the next
							    // file.
							    webc.DownloadFile(baseurl + file, targetPath);

							    // Stamps the downloaded file with the listed minute, so the next
							    // pass computes an equal value and does not download it again.
							    if (!newver.Contains('.'))
								    System.IO.File.SetLastWriteTimeUtc(targetPath, new DateTime(Int64.Parse(newver) * TimeSpan.TicksPerMinute));
						    }
						    catch (Exception ex)
						    {
							    Log.Exception(Log.NO_CON, ex, "Update failed for '{0}'", file);
						    }
					    }
				    }
			    }
		    }
		    catch (Exception ex)
		    {
			    Log.Exception(Log.NO_CON, ex, "CheckForFileUpdates failed");
		    }
	    }

       /// <summary>
       /// Converts seconds to milliseconds (60 becomes 60000), and the wait happens inside the new
       /// thread so the caller, such as the timer thread, is not blocked. Zero or a negative value
       /// runs the check at once on the caller's thread.
       /// </summary>
       internal static void LaunchUpdateThread(int nDelayInSeconds)
        {
            if (nDelayInSeconds > 0)
            {
                UpdateThreadParams tstart = new UpdateThreadParams();
                tstart.nDelay = (int)TimeSpan.FromSeconds(nDelayInSeconds).TotalMilliseconds;//move delay into thread so timer thread doesn't block

                //TStarter used instead of regular ThreadStart to protect against crash
                Yaulw.Thread.TStarter.StartParameterizedThread(new Yaulw.Thread.TStarter.ParameterizedThreadMethod(CheckForUpdatesAndUpdate), tstart, "CheckForUpdate_Thread", ApartmentState.MTA, true, System.Threading.ThreadPriority.Normal);
            }
            else
            {
                CheckForUpdatesAndUpdate(null);
            }
        }
    }
}
