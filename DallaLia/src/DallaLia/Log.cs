/*
 * Static logging front end. Each call formats one line with a timestamp, a level letter and a tag,
 * prints it to the console when Interactive is set, and passes it to the shared Yaulw logger once
 * Setup_Logger has created that logger. Before setup, or if setup fails, messages reach only the
 * console, and only in interactive mode.
 */
using System;

namespace DallaLia
{
	public class Log
	{
		/// <summary>
		/// Null until Setup_Logger succeeds; every write method skips it while it is null.
		/// </summary>
		internal static Yaulw.File.Logging Base;
		internal const int NO_CON = 0;
		public static bool Interactive = false;
		static string LogFnam;
		const string TimestampFormat = "yyMMdd.HHmmss.fff";

		public static string GetLogFnam()
		{
			return LogFnam;
		}

		/// <summary>
		/// Runs only once, because later calls do nothing while Base is set. The log file sits
		/// beside the entry assembly and takes its name, so an assembly Foo in C:\App writes to
		/// C:\App\Foo.log.
		/// </summary>
		internal static void Setup_Logger()
		{
			if (Base == null)
			{
				try
				{
					string a_log_path = Yaulw.Assembly.AssemblyW.SpecializedAssemblyInfo.GetAssemblyPath(Yaulw.Assembly.AssemblyW.AssemblyST.EntryAssemblyInfo);
					LogFnam = Yaulw.Tools.PathNaming.PathEndsWithSlash(a_log_path) + Yaulw.Assembly.AssemblyW.GetAssemblyName(Yaulw.Assembly.AssemblyW.AssemblyST.EntryAssemblyInfo) + ".log";

					Yaulw.File.Logging_Configuration log_config = new Yaulw.File.Logging_Configuration();
					log_config.LogFileNameNPath = LogFnam;
					log_config.maxFileSizeInMB = Configuration.LogSizeMB;
					log_config.numOfBackupLogFiles = Configuration.LogBackupCount;
					log_config.Log4NetDetailPatternLayout = "%message%newline";
					log_config.LogCallingFunction = false;
					log_config.LogCallingType = false;
					// LogLevel 'D' selects Verbose and 'E' selects Minimal; any other character
					// selects Medium.
					if (Configuration.LogLevel == 'D')//debug
						log_config.Detail = Yaulw.File.Logging_Detail.Verbose;
					else if (Configuration.LogLevel == 'E')//error
						log_config.Detail = Yaulw.File.Logging_Detail.Minimal;
					else
						log_config.Detail = Yaulw.File.Logging_Detail.Medium;

					log_config.UseExclusiveFileLock = false;
					Base = Yaulw.File.Logging.AddGlobalLoggerConfiguration(Yaulw.Assembly.AssemblyW.GetAssemblyName(Yaulw.Assembly.AssemblyW.AssemblyST.EntryAssemblyInfo), log_config);

					// The uptime divides the stopwatch timestamp by its frequency in integer
					// arithmetic, so it is a whole number of seconds before conversion to days.
					Info(NO_CON, "Logger Started at {0} ({1}) with logging level {2}, "
						+ "Service version {3}, OS version '{4}', host '{5}', uptime {6:F2} days",
						DateTime.Now.ToString(),
						System.TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow).TotalHours,
						log_config.Detail.ToString(),
						Yaulw.Assembly.AssemblyW.GetAssemblyVersion(Yaulw.Assembly.AssemblyW.AssemblyST.EntryAssemblyInfo),
						Environment.OSVersion.ToString(),
						Environment.MachineName,
						TimeSpan.FromSeconds(System.Diagnostics.Stopwatch.GetTimestamp() / System.Diagnostics.Stopwatch.Frequency).TotalDays
						);
				}
				catch (Exception e)
				{
					Exception(NO_CON, e, "Log:Setup_Logger failed!");
				}
			}
		}

		/// <summary>
		/// Tag 0 prints "--", and other tags are padded to at least two digits: 7 gives "07", while
		/// 123 stays "123". Info(0, "x {0}", 5) produces "&lt;yyMMdd.HHmmss.fff&gt; I -- x 5".
		/// </summary>
		static string MakeMsg(int tag, string level, string fmt, object[] args)
		{
			return "" + DateTime.Now.ToString(TimestampFormat) + " " + level + " " + (tag == 0 ? "--" : tag.ToString("D2")) + " " + string.Format(fmt, args);
		}

		public static void Error(int tag, string fmt, params object[] args)
		{
			string txt = MakeMsg(tag, "E", fmt, args);
			if (Interactive)
				Console.WriteLine(txt);
			if (Base != null)
				Base.Error("{0}", txt);
		}

		/// <summary>
		/// Logs the message, then the exception's type and text, then the stack trace when there is
		/// one, and recurses through inner exceptions so each level is listed in turn.
		/// </summary>
		public static void Exception(int tag, Exception e, string fmt, params object[] args)
		{
			Error(tag, fmt, args);
			Log.Error(tag, "...{0}: {1}", e.GetType().Name, e.Message);
			if ((e.StackTrace ?? "") != "")
				Error(tag, "...{0}", e.StackTrace);
			if (e.InnerException != null)
				Exception(tag, e.InnerException, "...inner exception follows...");
		}

		public static void Debug(int tag, string fmt, params object[] args)
		{
			string txt = MakeMsg(tag, "D", fmt, args);
			if (Interactive)
				Console.WriteLine(txt);
			if (Base != null)
				Base.Debug("{0}", txt);
		}

		public static void Info(int tag, string fmt, params object[] args)
		{
			string txt = MakeMsg(tag, "I", fmt, args);
			if (Interactive)
				Console.WriteLine(txt);
			if (Base != null)
				Base.Info("{0}", txt);
		}

		public static void Fatal(int tag, string fmt, params object[] args)
		{
			string txt = MakeMsg(tag, "F", fmt, args);
			if (Interactive)
				Console.WriteLine(txt);
			if (Base != null)
				Base.Fatal("{0}", txt);
		}
	}
}
