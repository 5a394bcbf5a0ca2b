/*
 * Sends log text through a replaceable chain of writers behind one shared Logger. The static D, E,
 * F, I, V and W methods read the singleton DefaultLogger. A message passes only if the caller's
 * context bits overlap its LogContext mask and its LogLevel is not greater than the message's
 * level. The text is then formatted as "tag: message" and given to LogWriter. The writers stack:
 * the thread-ID decorator prefixes the managed thread ID and passes the text on, the composite
 * fans out to several writers, and the console and file writers add the level name through
 * LogWriterBase.
 */
using System;
using System.Collections.Generic;

namespace EV3
{
    using EV3.Interfaces;

    /////////////////////////////////////////////////////
    ///
    /// LogWriter
    /// 
    /////////////////////////////////////////////////////

    class LogWriterDecoratorThreadID : ILogWriter
    {
        /// <summary>
        /// Wrapped writer that receives the prefixed text; when it is null, messages are dropped
        /// silently.
        /// </summary>
        private ILogWriter component;

        public LogWriterDecoratorThreadID(ILogWriter logWriter)
        {
            component = logWriter;
        }

        public void WriteMessage(string message, LoggerLevel level)
        {
            if (null != component)
            {
                int threadID = System.Threading.Thread.CurrentThread.ManagedThreadId;
                // Example: "Tag: hi" logged from managed thread 7 reaches the wrapped writer as
                // "TID[7] Tag: hi".
                component.WriteMessage("TID[" + threadID + "] " + message, level);
            }
        }
    }

    class LogWriterSimpleFile: LogWriterBase, ILogWriter
    {
        /// <summary>
        /// Opened once in the constructor and kept open; StreamWriter(string) replaces an existing
        /// file, and open failures throw to the caller, unlike write failures.
        /// </summary>
        System.IO.StreamWriter logFile;

        public LogWriterSimpleFile(string filename)
        {
            logFile = new System.IO.StreamWriter(filename);
        }

        /// <summary>
        /// Writes the message to the main logger.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="level">The level.</param>
        public void WriteMessage(string message, LoggerLevel level)
        {
            try
            {
                logFile.WriteLine("{0}: {1}", LevelToString(level), message);
                // Flushing after every line keeps the file current even if the process ends
                // without closing the writer.
                logFile.Flush();
            }
            catch (System.Exception e)
            {
                // Write errors go to the console and are swallowed, so a logging call does not
                // throw into the code that logged.
                System.Console.WriteLine("FileLogger Error: " + e.ToString());
            }
        }
    }

    class LogWriterComposite : ILogWriter
    {
        /// <summary>
        /// Writers receive messages in the order they were added; adding the same writer twice
        /// makes it get each message twice.
        /// </summary>
        List<ILogWriter> components = new List<ILogWriter>();

        public LogWriterComposite()
        {
        }

        public void AddLogWriter(ILogWriter logWriter)
        {
            components.Add(logWriter);
        }

        public void WriteMessage(string message, LoggerLevel level)
        {
            if (null != components)
            {
                foreach (ILogWriter logWriter in components)
                {
                    // Calls are sequential on the caller's thread; an exception from one writer
                    // ends the loop, so writers after it miss that message.
                    logWriter.WriteMessage(message, level);
                }
            }
        }
    }

    class LogWriterBase
    {
        /// <summary>
        /// Any value not listed falls to the default branch and prints as "Info".
        /// </summary>
        public static string LevelToString(LoggerLevel level)
        {
            switch (level)
            {
                case LoggerLevel.LoggerLevelVerbose:
                    return "Verbose";

                case LoggerLevel.LoggerLevelDebug:
                    return "Debug";

                case LoggerLevel.LoggerLevelInfo:
                    return "Info";

                case LoggerLevel.LoggerLevelWarn:
                    return "Warn";

                case LoggerLevel.LoggerLevelError:
                    return "Error";

                case LoggerLevel.LoggerLevelFatal:
                    return "Fatal";

                default:
                    return "Info";
            }
        }


        public static LoggerLevel StringToLevel(String level)
        {
            // Matching ignores case, e.g. "warn" becomes "WARN" and gives LoggerLevelWarn; unknown
            // text gives Info, and a null argument throws on ToUpper.
            String param = level.ToUpper();

            if ("VERBOSE" == param)
                return LoggerLevel.LoggerLevelVerbose;

            if ("DEBUG" == param)
                return LoggerLevel.LoggerLevelDebug;

            if ("INFO" == param)
                return LoggerLevel.LoggerLevelInfo;

            if ("WARN" == param)
                return LoggerLevel.LoggerLevelWarn;

            if ("ERROR" == param)
                return LoggerLevel.LoggerLevelError;

            if ("FATAL" == param)
                return LoggerLevel.LoggerLevelFatal;

            // Default
            return LoggerLevel.LoggerLevelInfo;
        }
    }

    class LogWriterDefaultConsole : LogWriterBase, ILogWriter
    {
        /// <summary>
        /// Writes the message to the main logger.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="level">The level.</param>
        public void WriteMessage(string message, LoggerLevel level)
        {
            Console.WriteLine("{0}: {1}", LevelToString(level), message);
        }
    }

    /////////////////////////////////////////////////////
    ///
    /// Logger
    /// 
    /////////////////////////////////////////////////////

    class Logger
    {
        // Singleton
        private static volatile Logger instance;
        /// <summary>
        /// Lock object used only while the first DefaultLogger is created.
        /// </summary>
        private static object syncRoot = new System.Object();
        private ILogWriter logWriter;

        // Default
        public static Logger DefaultLogger
        {
            get
            {
                // Double-checked creation: the outer test skips the lock once the instance exists,
                // and the inner test stops two threads that both saw null from each creating a
                // Logger.
                if (null == instance)
                {
                    lock (syncRoot)
                    {
                        if (null == instance)
                        {
                            instance = new Logger();
                        }
                    }
                }

                return instance;
            }
        }

        /// <summary>
        /// A new logger starts at Debug level with every context enabled.
        /// </summary>
        public Logger()
        {
            LogLevel = LoggerLevel.LoggerLevelDebug;
            LogContext = (int)LoggerContext.All;
        }

        /// <summary>
        /// True only when LogLevel is exactly Verbose or Debug.
        /// </summary>
        public bool DebugLoggingEnabled
        {
            get
            {
                return  (LoggerLevel.LoggerLevelVerbose == LogLevel ||
                         LoggerLevel.LoggerLevelDebug == LogLevel);
            }
        }

        // Property: LogLevel
        public LoggerLevel LogLevel
        { get; set; }

        // Property: LogContext
        public int LogContext
        { get; set; }

        // Property: Writer
        public ILogWriter LogWriter
        {
            get
            {
                // Created on first read, so a logger that was never given a writer logs to the
                // console with thread IDs.
                if (null == logWriter)
                    logWriter = new LogWriterDecoratorThreadID(new LogWriterDefaultConsole());

                return logWriter;
            }

            set
            {
                // Assigning null restores the default console writer, so the getter never returns
                // null.
                if (null == value)
                    logWriter = new LogWriterDecoratorThreadID(new LogWriterDefaultConsole());
                else
                    logWriter = value;
            }
        }

        // Methods
        public static void D(int context, string tag, string message)
        {
            // Is output switched off?
            if ((context & DefaultLogger.LogContext) == 0)
            {
                // Context is a bit mask: the message is dropped when none of its bits are set in
                // DefaultLogger.LogContext.
                return;
            }

            // Loglevel configured for normal output?
            if (DefaultLogger.LogLevel > LoggerLevel.LoggerLevelDebug)
            {
                // Drops the message when the configured level is greater than Debug. These statics
                // always use DefaultLogger, never another Logger instance.
                return;
            }

            // With the default writer, D(ctx, "Net", "up") on thread 3 prints "Debug: TID[3] Net:
            // up".
            DefaultLogger.LogWriter.WriteMessage(FormatMessage(tag, message), LoggerLevel.LoggerLevelDebug);
        }

        /// <summary>
        /// Same two gates as D; passes unless LogLevel is greater than Error.
        /// </summary>
        public static void E(int context, string tag, string message)
        {
            // Is output switched off?
            if ((context & DefaultLogger.LogContext) == 0)
            {
                return;
            }

            // Loglevel configured for normal output?
            if (DefaultLogger.LogLevel > LoggerLevel.LoggerLevelError)
            {
                return;
            }

            DefaultLogger.LogWriter.WriteMessage(FormatMessage(tag, message), LoggerLevel.LoggerLevelError);
        }

        /// <summary>
        /// Same gates; passes unless LogLevel is greater than Fatal.
        /// </summary>
        public static void F(int context, string tag, string message)
        {
            // Is output switched off?
            if ((context & DefaultLogger.LogContext) == 0)
            {
                return;
            }

            // Loglevel configured for normal output?
            if (DefaultLogger.LogLevel > LoggerLevel.LoggerLevelFatal)
            {
                return;
            }

            DefaultLogger.LogWriter.WriteMessage(FormatMessage(tag, message), LoggerLevel.LoggerLevelFatal);
        }


        /// <summary>
        /// Same gates; passes unless LogLevel is greater than Info.
        /// </summary>
        public static void I(int context, string tag, string message)
        {
            // Is output switched off?
            if ((context & DefaultLogger.LogContext) == 0)
            {
                return;
            }

            // Loglevel configured for normal output?
            if (DefaultLogger.LogLevel > LoggerLevel.LoggerLevelInfo)
            {
                return;
            }

            DefaultLogger.LogWriter.WriteMessage(FormatMessage(tag, message), LoggerLevel.LoggerLevelInfo);
        }

        /// <summary>
        /// Same gates; passes only when LogLevel is not greater than Verbose.
        /// </summary>
        public static void V(int context, string tag, string message)
        {
            // Is output switched off?
            if ((context & DefaultLogger.LogContext) == 0)
            {
                return;
            }

            // Loglevel configured for normal output?
            if (DefaultLogger.LogLevel > LoggerLevel.LoggerLevelVerbose)
            {
                return;
            }

            DefaultLogger.LogWriter.WriteMessage(FormatMessage(tag, message), LoggerLevel.LoggerLevelVerbose);
        }

        /// <summary>
        /// Same gates; passes unless LogLevel is greater than Warn.
        /// </summary>
        public static void W(int context, string tag, string message)
        {
            // Is output switched off?
            if ((context & DefaultLogger.LogContext) == 0)
            {
                return;
            }

            // Loglevel configured for normal output?
            if (DefaultLogger.LogLevel > LoggerLevel.LoggerLevelWarn)
            {
                return;
            }

            DefaultLogger.LogWriter.WriteMessage(FormatMessage(tag, message), LoggerLevel.LoggerLevelWarn);
        }

        /// <summary>
        /// Joins tag and message as "tag: message"; the writers add the level and thread prefixes
        /// later.
        /// </summary>
        private static String FormatMessage(string tag, string message)
        {
            return String.Format("{0}: {1}", tag, message);
        }
    }
}
