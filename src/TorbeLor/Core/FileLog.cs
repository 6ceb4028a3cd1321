/*
 * Writes one pipe-separated text line per event to a daily log file under the user's roaming
 * AppData folder. Each FileLog instance fixes its folder and file name at construction, and all
 * instances in the AppDomain share one random session id so entries from one session can be
 * grouped. Every public logging method goes through CreateLog. CreateLog opens the file for
 * append, writes one LogItem line and closes it again, retrying briefly when opening fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace TorbeLor.Core
{
    /// <summary>
    /// Appends pipe-separated lines to %AppData%\.caltetra-log\&lt;appName&gt;\yyyyMMdd.log.
    /// </summary>
    public class FileLog
    {
        private readonly string AppName;
        /// <summary>
        /// A seven-digit id kept in an AppDomain data slot, so the first FileLog created picks it
        /// and later instances reuse it.
        /// </summary>
        private readonly int SessionId;
        private string LogPath;

        private const string SessionIdKey = "_Toolbox_Log_SessionId";

        public FileLog(string appName)
        {
            AppName = appName;

            object data = AppDomain.CurrentDomain.GetData(SessionIdKey);
            if (data is int i)
            {
                SessionId = i;
            }
            else
            {
                // The upper bound of Random.Next is exclusive, giving ids from 1000000 to 9999998.
                SessionId = new Random().Next(1000000, 9999999);
                AppDomain.CurrentDomain.SetData(SessionIdKey, SessionId);
            }

            CreateLogFile();
        }

        private void CreateLogFile()
        {
            string appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                     ".caltetra-log",
                                 AppName
                                 );
            Directory.CreateDirectory(appDataDir);

            // The date is taken once here, so an instance kept past midnight keeps writing to the
            // previous day's file.
            string logName = DateTime.Now.ToString("yyyyMMdd") + ".log";
            LogPath = Path.Combine(
                appDataDir,
                logName
                );
        }

        private void CreateLog(string eventName, LogLevel level = LogLevel.INFO, string message = "", object detail = null)
        {
            if (TryOpen(out StreamWriter sw))
            {
                LogItem li = new LogItem()
                {
                    EventName = eventName,
                    Message = message,
                    Meta = detail,
                    LogLevel = level,

                    AppName = AppName,
                    SessionId = SessionId
                };
                // The writer is disposed right after one line, so the file is not held open
                // between entries.
                sw.WriteLine(li.ToString());
                sw.Dispose();
            }
        }

        /// <summary>
        /// Makes up to ten attempts with a 5 ms pause after each failure, about 50 ms at most. If
        /// all fail it returns false and the entry is dropped without any error.
        /// </summary>
        private bool TryOpen(out StreamWriter sw)
        {
            int i = 10;
            while (i > 0)
            {
                i--;
                try
                {
                    sw = File.AppendText(LogPath);
                    return true;
                }
                catch
                {
                    Thread.Sleep(5);
                    continue;
                }
            }
            sw = null;
            return false;
        }

        public void LogException(Exception ex)
        {
            // Stack trace line breaks become tabs so the whole exception stays on one log line.
            string m = $"Message:{ex.Message}, Source:{ex.Source}, StackTrace:{ex.StackTrace.Replace("\r\n", "\t").Replace("\n", "\t")}";
            CreateLog($"Exc: {ex.GetType()}", LogLevel.ERRO, m);
        }

        public void CriticalMsg(string msg, Type t = null)
        {
            // The event name is "Cmd: " plus the type when a type is given, otherwise empty; the
            // same rule applies to the other message methods.
            string e = t == null ? "" : "Cmd: " + t;
            CreateLog(e, LogLevel.CRIT, msg);
        }

        public void WarningMsg(string msg, Type t = null)
        {
            string e = t == null ? "" : "Cmd: " + t;
            CreateLog(e, LogLevel.WARN, msg);
        }

        public void InfoMsg(string msg, Type t = null)
        {
            string e = t == null ? "" : "Cmd: " + t;
            CreateLog(e, LogLevel.INFO, msg);
        }

        public void DebugMsg(string msg, Type t = null)
        {
            string e = t == null ? "" : "Cmd: " + t;
            CreateLog(e, LogLevel.DEBG, msg);
        }

        public void CommandStarted(Type t)
        {
            CreateLog("Cmd: " + t, LogLevel.INFO, "Started");
        }

        public void CommandFinished(Type t)
        {
            CreateLog("Cmd: " + t, LogLevel.INFO, "Finished");
        }
    }

    internal class LogItem
    {
        public string AppName;
        public LogLevel LogLevel;
        public string EventName;
        public int SessionId;
        public string Message;
        public object Meta;

        /// <summary>
        /// Computed when ToString runs, in round-trip ISO 8601 form, so it records write time
        /// rather than creation time.
        /// </summary>
        public string Timestamp { get => DateTime.Now.ToString("O"); }
        /// <summary>
        /// Read from the registry on each access. A missing key gives null and a blank value gives
        /// whitespace, and both are shown as PUBLIC. A missing value name returns the fallback
        /// string.
        /// </summary>
        public string Agent
        {
            get
            {
                string agent = CoreUtils.GetRegistryStringValue("ClientId", "Reope", "Garmeren");
                if (string.IsNullOrWhiteSpace(agent))
                {
                    agent = "PUBLIC";
                }
                return agent;
            }
        }

        public override string ToString()
        {
            string me = Meta == null ? "" : "|" + Meta;
            // Example: a start entry reads timestamp|INFO|agent|1234567|Revit|Cmd:
            // AltaTro.EditCommand|Started, with an extra |Meta field only when Meta is set.
            return $"{Timestamp}|{LogLevel}|{Agent}|{SessionId}|{AppName}|{EventName}|{Message}{me}";
        }
    }
}
