/*
 * Keeps one text log per name in a "log" folder under the workplace directory, and makes that
 * folder on first use. Create lowercases the name and caches instances, so every caller asking for
 * the same name shares one Log. The constructor rolls an oversized file over and writes a session
 * header. Each WriteLine adds a timestamp and the process name, and WriteText opens, appends to
 * and closes the file for every line. If setup fails, log_file is null and all later writes do
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace Domino.Run
{
    public class Log
    {
        /// <summary>
        /// Size threshold in bytes (100000). It is checked only when a Log is constructed, so a
        /// file can grow past it during a run.
        /// </summary>
        const int MaxFileLength = 100*1000;
        private static string log_path = null;

        public static string LogPath(params string[] path)
        {
            // Built once per process from Startup.Workplace, so the Startup singleton is created
            // here if it does not exist yet.
            if (log_path == null)
            {
                log_path = Path.Combine(Startup.Workplace, "log");
                Directory.CreateDirectory(log_path);
            }

            // Example: LogPath("workplace.log") gives <workplace>\log\workplace.log.
            return Path.Combine(log_path, Path.Combine(path));
        }
        private static Dictionary<string, Log> LogCache = null;

        public static Log Create(string name)
        {
            Log log;
            // Lowercasing maps "Workplace" and "workplace" to the same cached instance and file.
            string lower = name.ToLower();

            if (LogCache == null)
                LogCache = new Dictionary<string, Log>();

            if (LogCache.TryGetValue(lower, out log))
                return log;
            else
                 log = new Log(lower);

            LogCache[lower] = log;
            return log;
        }

        FileInfo log_file = null;

        string Prefix = null;

        private Log(string name)
        {
            // The {0} placeholder is filled by WriteLine with the timestamp. The process name is
            // fixed once here, and tabs separate the fields.
            Prefix = "{0}\t" + Process.GetCurrentProcess().ProcessName + "\t";

            try
            {
                log_file = new FileInfo(LogPath(name + ".log"));
                if (log_file.Exists)
                {
                    // Rollover keeps a single backup generation: the .bak file is overwritten,
                    // then the log is truncated to zero length.
                    if (log_file.Length > MaxFileLength)
                    {
                        log_file.CopyTo(LogPath(name + ".bak"), true);
                        log_file.Create().Close();
                    }
                }
                else
                {
                    log_file.Create().Close();
                }
                // The blank line separates this session from earlier ones in the same file.
                WriteText("");
                WriteLine("starting ...");
            }
            catch
            {
                // Any failure while opening or rolling the log disables it for the lifetime of
                // this instance.
                log_file = null;
            }
        }

        public void Show(string msg, params object[] args)
        {
            // A call with only a message binds to Show(string), so braces in such a message are
            // not parsed as format items.
            Show(string.Format(msg, args));
        }

        public void WriteLine(string msg, params object[] args)
        {
            WriteLine(string.Format(msg, args));
        }

        public void Show(string msg)
        {
            // The message box blocks until it is dismissed, and only then is the line written.
            MessageBox.Show(msg);
            WriteLine(msg);
        }

        private void WriteText(string text)
        {
            if (log_file == null)
                return;
            try
            {
                // FileInfo caches Exists, so without a refresh a new log would be re-created on
                // every line.
                log_file.Refresh();
                if (log_file.Exists)
                {
                    using (var file = log_file.AppendText())
                    {
                        file.WriteLine(text);
                        file.Flush();
                        file.Close();
                    }
                }
                else
                {
                    using (var file = log_file.CreateText())
                    {
                        file.WriteLine(text);
                        file.Flush();
                        file.Close();
                    }
                }
            }
            catch (Exception e)
            {
                // Write errors are shown to the user instead of thrown, so the caller carries on.
                MessageBox.Show(text + "\n" + e.Message, "log");
            }
        }

        public void WriteLine(string msg)
        {
            // A line has the form "dd.MM.yyyy HH:mm:ss " plus a tab, the process name, a tab and
            // the message.
            WriteText(string.Format(Prefix, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss ")) + msg);
        }
    }
}
