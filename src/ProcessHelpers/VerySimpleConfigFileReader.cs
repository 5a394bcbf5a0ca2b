/*
 * Reads a line-based settings file into public fields, all in the constructor. Blank lines and
 * lines starting with '#' are skipped. The bare words SHOWWINDOW, LOGTOFILE and
 * STANDALONETESTMODE, in any case, set their field to a non-null marker. KEY=VALUE lines set
 * logLevel or logContext. Absent settings leave fields null or at their defaults, and a file that
 * cannot be read is reported through Logger.E instead of thrown.
 */
using System;
using System.IO;

namespace ProcessHelpers
{
    using EV3;

    class VerySimpleConfigFileReader
    {
        private const string tag = "VerySimpleConfigFileReader";
        private const int ctx = (int)LoggerContext.App;

        public string showWindow = null;
        public string logToFile = null;
        public string logLevel = null;
        public int logContext = (int)LoggerContext.All;
        public string standaloneTestMode = null;

        public VerySimpleConfigFileReader(string configFilename)
        {
            try
            {
                using (StreamReader sr = new StreamReader(configFilename))
                {
                    // Peek returns -1 at end of file, so every line is read, and a later line
                    // overrides an earlier one for the same key.
                    while (sr.Peek() >= 0)
                    {
                        String line = sr.ReadLine();
                        InterpretLine(line);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.E(ctx, tag, "The file could not be read:");
                Logger.E(ctx, tag, e.Message);
            }
        }
        private void InterpretLine(String line)
        {
            // Trimming first lets indented comments and bare words match.
            String lineInProcessing = line.Trim();

            if (String.IsNullOrEmpty(lineInProcessing))
                return;

            // Comment line
            if ('#' == lineInProcessing[0])
                return;

            String lineToCompare = lineInProcessing.ToUpper();

            // Special parameters
            if ("SHOWWINDOW" == lineToCompare)
            {
                showWindow = "showWindow";
                return;
            }
            if ("LOGTOFILE" == lineToCompare)
            {
                logToFile = "logToFile";
                return;
            }
            if ("STANDALONETESTMODE" == lineToCompare)
            {
                standaloneTestMode = "standaloneTestMode";
                return;
            }

            // Parse key=value parameters
            String[] parts = lineToCompare.Replace(" ", String.Empty).Split(new Char[] { '=' });

            if (2 != parts.Length)
                return;

            if ("LOGLEVEL" == parts[0])
            {
                // Stored upper-cased as text; StringToLevel accepts it because it also
                // upper-cases.
                logLevel = parts[1];
                return;
            }

            if ("LOGCONTEXT" == parts[0])
            {
                try {
                    // Example: "LogContext=12" gives 12; text that is not a number, or does not
                    // fit an int, falls back to all contexts.
                    logContext = Int32.Parse(parts[1]);
                }
                catch {
                    logContext = (int)LoggerContext.All;
                }

                return;
            }
        }
    }
}
