/*
 * Writes log entries to the console and appends them to a file, using one lazily created instance
 * that holds the indent depth, an on/off switch for each output, and whether a console line is
 * still open. log checks the requested output against those switches. On the console, a Command
 * entry is written without a newline so that the next result entry can finish the same line. File
 * lines also carry a timestamp and the type name.
 */
#region

using System;
using System.IO;

#endregion

namespace UpdateXmlFiles {
    internal enum LogType {
        Info,
        Warning,
        Error,
        Fatal,
        Command,
        ResultOk,
        ResultNok,
        ResultError,
        ResultInfo,
        Elevated,
        Comment
    }

    internal enum LogOutput {
        All,
        Console,
        File
    }

    internal enum LoggerLevel {
        Off,
        All
    }

    /// <summary>
    /// Writes the program's entries to the console, indented by the tab depth, and appends them
    /// to UpdateXmlFiles.log in the working directory with their date, time and type. A Command
    /// entry and the result entry that follows it share one console line.
    /// </summary>
    internal class LoggerManager {
        private const string logFile = "UpdateXmlFiles.log";
        private static LoggerManager instance;
        private int tab;
        private bool consoleOn = true;
        private bool fileOn = true;
        private bool commandOpen;

        public static LoggerManager getInstance()
        {
            if (instance == null) {
                instance = new LoggerManager();
            }
            return instance;
        }

        public void log(string message, LogType type, LogOutput output)
        {
            // Each tab level is four spaces, so a depth of 2 indents both the console and the file
            // text by 8 spaces.
            string indent = new string(' ', 4 * tab);
            if (output != LogOutput.File && consoleOn) {
                bool result = type == LogType.ResultOk || type == LogType.ResultNok
                              || type == LogType.ResultError || type == LogType.ResultInfo;
                if (result && commandOpen) {
                    Console.WriteLine(" ... " + message);
                }
                else {
                    if (commandOpen) {
                        Console.WriteLine();
                    }
                    Console.Write(indent + message);
                    if (type != LogType.Command) {
                        Console.WriteLine();
                    }
                }
                // Only a console entry that is itself a Command leaves the line open, so just the
                // next entry can join it.
                commandOpen = type == LogType.Command;
            }
            if (output != LogOutput.Console && fileOn) {
                // The relative path resolves against the current working directory, and each call
                // reopens the file and appends.
                File.AppendAllText(logFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + type + "] "
                                            + indent + message + Environment.NewLine);
            }
        }

        public void addTab(int count)
        {
            tab += count;
        }

        public void removeTab(int count)
        {
            // Unlike addTab and setTab, this clamps at zero, so removing 3 from a depth of 1
            // leaves 0.
            tab = Math.Max(0, tab - count);
        }

        public int getTab()
        {
            return tab;
        }

        public void setTab(int count)
        {
            tab = count;
        }

        public void clearTab()
        {
            tab = 0;
        }

        /// <summary>
        /// Off silences the output (All: both) until it is set back to All.
        /// </summary>
        public void setLevel(LoggerLevel level, LogOutput output)
        {
            // Console or All sets the console switch, and File or All sets the file switch.
            if (output != LogOutput.File) {
                consoleOn = level == LoggerLevel.All;
            }
            if (output != LogOutput.Console) {
                fileOn = level == LoggerLevel.All;
            }
        }
    }
}
