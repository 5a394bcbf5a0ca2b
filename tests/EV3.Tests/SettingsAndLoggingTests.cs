/*
 * Checks how VerySimpleConfigFileReader parses a settings file and how Logger filters and formats
 * what it writes to a file. Each settings test writes its lines to a fresh temp file. The logging
 * test swaps the writer, level and context of the shared default logger, then restores them.
 */
using System;
using System.IO;
using System.Threading;
using ProcessHelpers;
using Xunit;

namespace EV3.Tests
{
    public class SettingsAndLoggingTests
    {
        /// <summary>
        /// Writes the given lines to a new temp file and parses that file, so each test builds its
        /// own settings input.
        /// </summary>
        private static VerySimpleConfigFileReader Read(params string[] lines)
        {
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, lines);
            return new VerySimpleConfigFileReader(file);
        }

        [Fact]
        public void SettingsFileSetsFlagsLevelAndContext()
        {
            // Expected: a line starting with # is ignored, a bare flag counts after trimming and
            // in any letter case, and key = value pairs accept spaces and any letter case.
            var config = Read("# ShowWindow", "  logtofile ", "LogLevel = warn", "LOGCONTEXT=6", "StandaloneTestMode");

            Assert.Null(config.showWindow);
            Assert.NotNull(config.logToFile);
            Assert.NotNull(config.standaloneTestMode);
            Assert.Equal(LoggerLevel.LoggerLevelWarn, LogWriterBase.StringToLevel(config.logLevel));
            Assert.Equal(6, config.logContext);
        }

        [Fact]
        public void SettingsFallBackToDefaults()
        {
            // Values that cannot be parsed fall back to defaults: context "all" gives 0xFFFF and
            // an unknown level name gives Info. A missing file leaves the level null and gives the
            // same context default.
            var config = Read("LOGCONTEXT=all", "LOGLEVEL=loud");
            Assert.Equal(0xFFFF, config.logContext);
            Assert.Equal(LoggerLevel.LoggerLevelInfo, LogWriterBase.StringToLevel(config.logLevel));

            var missing = new VerySimpleConfigFileReader(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini"));
            Assert.Null(missing.logLevel);
            Assert.Equal(0xFFFF, missing.logContext);
        }

        [Fact]
        public void FileLogWritesOnlyMessagesOfTheLevelAndContextWithThreadIds()
        {
            string file = Path.GetTempFileName();
            var logger = Logger.DefaultLogger;
            logger.LogWriter = new LogWriterDecoratorThreadID(new LogWriterSimpleFile(file));
            logger.LogLevel = LoggerLevel.LoggerLevelInfo;
            logger.LogContext = (int)(LoggerContext.App | LoggerContext.USB);
            // Debug is below the Info level and Bluetooth is outside the App|USB mask, so only the
            // Info and Fatal lines are expected in the file.
            try
            {
                Logger.D((int)LoggerContext.App, "T", "too low");
                Logger.E((int)LoggerContext.Bluetooth, "T", "other context");
                Logger.I((int)LoggerContext.App, "T", "kept");
                Logger.F(40, "USB", "also kept");
            }
            finally
            {
                // Restored in finally because Logger.DefaultLogger is shared by every test in the
                // process.
                logger.LogWriter = null;
                logger.LogLevel = LoggerLevel.LoggerLevelDebug;
                logger.LogContext = 0xFFFF;
            }

            string tid = "TID[" + Thread.CurrentThread.ManagedThreadId + "] ";
            // Opened with FileShare.ReadWrite so the read is not refused if the log file is still
            // held open; carriage returns are dropped so either line ending matches.
            using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                Assert.Equal("Info: " + tid + "T: kept\nFatal: " + tid + "USB: also kept\n", reader.ReadToEnd().Replace("\r", ""));
        }
    }
}
