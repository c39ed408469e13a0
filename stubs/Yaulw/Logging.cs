// Stands in for Yaulw's logging (namespace Yaulw.File): Logging, its configuration, and LoggerQuick.
// Each logger is a log4net logger with its own size-rolling file appender.
using System;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;

namespace Yaulw.File
{
	public enum Logging_Detail
	{
		Minimal,	// errors and worse
		Medium,		// information and worse
		Verbose		// everything, debug too
	}

	public class Logging_Configuration
	{
		public string LogFileNameNPath;
		public int maxFileSizeInMB;
		public int numOfBackupLogFiles;
		public string Log4NetDetailPatternLayout;
		public bool LogCallingFunction;
		public bool LogCallingType;
		public Logging_Detail Detail;
		public bool UseExclusiveFileLock;
		internal bool AppendToFile = true;
	}

	public class Logging
	{
		readonly log4net.ILog Log;

		Logging(log4net.ILog log)
		{
			Log = log;
		}

		/// <summary>
		/// Sets up the logger of that name (in log4net's default repository) to write to the configured file
		/// and returns it.
		/// </summary>
		public static Logging AddGlobalLoggerConfiguration(string name, Logging_Configuration config)
		{
			string pattern = config.Log4NetDetailPatternLayout;
			if (config.LogCallingFunction)
				pattern = "%method " + pattern;
			if (config.LogCallingType)
				pattern = "%type " + pattern;
			var appender = new RollingFileAppender
			{
				Name = name,
				File = config.LogFileNameNPath,
				AppendToFile = config.AppendToFile,
				RollingStyle = RollingFileAppender.RollingMode.Size,
				MaximumFileSize = config.maxFileSizeInMB + "MB",
				MaxSizeRollBackups = config.numOfBackupLogFiles,
				StaticLogFileName = true,
				LockingModel = config.UseExclusiveFileLock ? (FileAppender.LockingModelBase)new FileAppender.ExclusiveLock() : new FileAppender.MinimalLock(),
				Layout = new PatternLayout(pattern)
			};
			appender.ActivateOptions();

			log4net.ILog log = log4net.LogManager.GetLogger(typeof(Logging).Assembly, name);
			var logger = (log4net.Repository.Hierarchy.Logger)log.Logger;
			logger.RemoveAllAppenders();
			logger.AddAppender(appender);
			logger.Additivity = false;
			logger.Level = config.Detail == Logging_Detail.Verbose ? Level.Debug : config.Detail == Logging_Detail.Medium ? Level.Info : Level.Error;
			logger.Repository.Configured = true;
			return new Logging(log);
		}

		public void Debug(string format, params object[] args)
		{
			Write(Level.Debug, format, args);
		}

		public void Info(string format, params object[] args)
		{
			Write(Level.Info, format, args);
		}

		public void Error(string format, params object[] args)
		{
			Write(Level.Error, format, args);
		}

		public void Fatal(string format, params object[] args)
		{
			Write(Level.Fatal, format, args);
		}

		// Logged on behalf of this class, so %type and %method name the caller.
		void Write(Level level, string format, object[] args)
		{
			if (Log.Logger.IsEnabledFor(level))
				Log.Logger.Log(typeof(Logging), level, string.Format(format, args), null);
		}
	}

	/// <summary>
	/// A logger of everything to &lt;directory&gt;\&lt;name&gt;.log, each line stamped with time and level.
	/// </summary>
	public class LoggerQuick
	{
		readonly Logging Base;

		public LoggerQuick(string name, bool appendToFile, string directory)
		{
			Logging_Configuration config = new Logging_Configuration();
			config.LogFileNameNPath = Tools.PathNaming.PathEndsWithSlash(directory) + name + ".log";
			config.maxFileSizeInMB = 10;
			config.numOfBackupLogFiles = 1;
			config.Log4NetDetailPatternLayout = "%date %-5level %message%newline";
			config.Detail = Logging_Detail.Verbose;
			config.AppendToFile = appendToFile;
			Base = Logging.AddGlobalLoggerConfiguration(name, config);
		}

		public void Info(string format, params object[] args)
		{
			Base.Info(format, args);
		}

		public void Error(string format, params object[] args)
		{
			Base.Error(format, args);
		}
	}
}
