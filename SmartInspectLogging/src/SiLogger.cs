/*
 * Sends the application's log entries to SmartInspect and re-raises each one as a static event.
 * The static constructor runs SetupSi before the class is first used. SetupSi creates a log folder
 * under the common documents directory and sends output to a daily-rotated file and a pipe.
 * Messages and warnings are formatted and raise OnLogMessage, and errors raise OnLogError.
 * Exceptions keep their title unformatted and raise OnLogException.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace SmartInspectLogging
{
	/// <summary>
	/// The alias members share the values of Message, Warning and Error, so LogType.Debug or
	/// LogType.Verbose reaches the Message case of the switch below.
	/// </summary>
	public enum LogType
	{
		Message,
		Warning,
		Error,
		Exception,
		Verbose = Message,
		LogInfo = Message,
		Debug = Message,
		LogWarning = Warning,
		LogError = Error
	}

	public delegate void LogMessageHandler(object sender, LogMessageEventArgs e);
	public delegate void LogExceptionHandler(object sender, LogExceptionEventArgs e);

	public class LogMessageEventArgs : EventArgs
	{
		public String Message { get; set; }
		public LogMessageEventArgs(String Msg)
		{
			Message = Msg;
		}
	}
	public class LogExceptionEventArgs : EventArgs
	{
		public String Title { get; set; }
		public Exception Ex { get; set; }
		public LogExceptionEventArgs(String title, Exception e)
		{
			Title = title; Ex = e;
		}
	}

	public static class SiLogger
	{
		/// <summary>
		/// Handlers get a null sender because the class is static. Warnings raise this event too,
		/// since no warning event exists.
		/// </summary>
		public static event LogMessageHandler OnLogMessage;
		public static event LogExceptionHandler OnLogException;
		public static event LogMessageHandler OnLogError;

		static SiLogger()
		{
			SetupSi();
		}
		static void SetupSi()
		{
			string docPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
			docPath = Path.Combine(docPath, "Contoso Security");
			docPath = Path.Combine(docPath, "Veldadex");

			if (!Directory.Exists(docPath))
			{
				Directory.CreateDirectory(docPath);
			}

			string logFilePath = Path.Combine(docPath, "Log Files");
			if (!Directory.Exists(logFilePath))
			{
				Directory.CreateDirectory(logFilePath);
			}
			string logFile = Path.Combine(logFilePath, "Veldadex.sil");

			Gurock.SmartInspect.SiAuto.Si.AppName = "Veldadex";

			// The connection string joins two comma-separated connections: an appending file log
			// with size and part limits, and a pipe that reconnects.
			string conSetup = @"file(append=true, filename=""" + logFile + @""", maxsize=51200, rotate=daily, maxparts=25, backlog=0, caption=DNAFusion, flushon=error, keepopen=false, level=debug, reconnect=true)";
			conSetup += @",pipe(reconnect=true, reconnect.interval=5)";
			Gurock.SmartInspect.SiAuto.Si.Connections = conSetup;
			Gurock.SmartInspect.SiAuto.Si.Level = Gurock.SmartInspect.Level.Debug;
			Gurock.SmartInspect.SiAuto.Si.Enabled = true;
		}
		public static void LogMessage(string titleFmt, params object[] args)
		{
			// string.Format throws FormatException if titleFmt holds more placeholders than there
			// are arguments.
			string msg = string.Format(titleFmt, args);
			Gurock.SmartInspect.SiAuto.Main.LogMessage(msg);
			OnLogMessage?.Invoke(null, new LogMessageEventArgs(msg));
			return;
		}
		public static void LogWarning(string titleFmt, params object[] args)
		{
			string msg = string.Format(titleFmt, args);
			Gurock.SmartInspect.SiAuto.Main.LogWarning(msg);
			OnLogMessage?.Invoke(null, new LogMessageEventArgs(msg));
			return;
		}
		public static void LogError(string titleFmt, params object[] args)
		{
			string msg = string.Format(titleFmt, args);
			Gurock.SmartInspect.SiAuto.Main.LogError(msg);
			OnLogError?.Invoke(null, new LogMessageEventArgs(msg));
			return;
		}
		public static void LogException(string titleFmt, Exception e)
		{
			// The title is not passed through string.Format, so braces in it reach the log
			// unchanged.
			Gurock.SmartInspect.SiAuto.Main.LogException(titleFmt, e);
			OnLogException?.Invoke(null, new LogExceptionEventArgs(titleFmt, e));
			return;
		}
		public static void LogMessage(string titleFmt, LogType logType, params object[] args)
		{
			switch(logType)
			{
				case LogType.Message:
					LogMessage(titleFmt, args);
					break;
				case LogType.Warning:
					LogWarning(titleFmt, args);
					break;
				case LogType.Error:
					LogError(titleFmt, args);
					break;
				case LogType.Exception:
					// With LogType.Exception the first extra argument is the exception; with no
					// arguments, or a non-exception value, null is passed on.
					LogException(titleFmt, args.Length > 0 ? args[0] as Exception : null);
					break;
				// An integer cast outside the four distinct values lands here and logs nothing.
				default:
					break;
			}
		}
	}
}
