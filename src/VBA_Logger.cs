using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace log4netAPI
{
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public class LogBuilder
    {
        public VbaLogManager GetLogManager(string filePath, string callerFileName, string pattern)
        {
            return new VbaLogManager(filePath, callerFileName, pattern);
        }
    }

    public class VbaLog
    {
        // The log4net repo that setup for the current Excel session
        private readonly string _repoName;

        // The default logging category (also called 'source' or 'appendername'), 
        // when no source/category/appendername was specified
        private const string UnknownLogSource = "unknownLogger";

        public VbaLog(string repoName)
        {
            _repoName = repoName;
        }

        public void Debug(string message, string logSource = UnknownLogSource)
        {
            // Message must be non-empty; a null message throws NullReferenceException here instead
            // of ArgumentException.
            if (message.Length == 0) throw new ArgumentException(MethodBase.GetCurrentMethod().DeclaringType + "." + MethodBase.GetCurrentMethod().Name + "() minimum requires a message as argument.");
            GetLog(logSource).Debug(message);
        }

        public void Info(string message, string logSource = UnknownLogSource)
        {
            if (message.Length == 0) throw new ArgumentException(MethodBase.GetCurrentMethod().DeclaringType + "." + MethodBase.GetCurrentMethod().Name + "() minimum requires a message as argument.");
            GetLog(logSource).Info(message);
        }

        /// <summary>
        /// The empty default means a call without a message always fails the check below.
        /// </summary>
        public void Warn(string message = "", string logSource = UnknownLogSource)
        {
            if (message.Length == 0) throw new ArgumentException(MethodBase.GetCurrentMethod().DeclaringType + "." + MethodBase.GetCurrentMethod().Name + "() minimum requires a message as argument.");
            GetLog(logSource).Warn(message);
        }

        public void Error(string message, string logSource = UnknownLogSource)
        {
            if (message.Length == 0) throw new ArgumentException(MethodBase.GetCurrentMethod().DeclaringType + "." + MethodBase.GetCurrentMethod().Name + "() minimum requires a message as argument.");
            GetLog(logSource).Error(message);
        }

        public void Fatal(string message, string logSource = UnknownLogSource)
        {
            if (message.Length == 0) throw new ArgumentException(MethodBase.GetCurrentMethod().DeclaringType + "." + MethodBase.GetCurrentMethod().Name + "() minimum requires a message as argument.");
            GetLog(logSource).Fatal(message);
        }

        private ILog GetLog(string logSource)
        {
            return LogManager.GetLogger(_repoName, logSource);
        }
    }

    public class VbaLogManager
    {
        private readonly string _repoName;
        /// <summary>
        /// Shared by all instances because new Random objects created close together can repeat the
        /// same seed and thus the same names.
        /// </summary>
        private static readonly Random Random = new Random();
        private const int MaxSizeRollBackups = 5;
        private readonly string _folderPath;
        private readonly string _callerFileName;
        public VbaLogReader LogReader { get; }
        public VbaLog Log { get; }
        public string LogFileName { get; }
        public string LogFilePath { get; }

        public VbaLogManager(string folderPath, string callerFileName, string pattern)
        {
            _folderPath = folderPath;
            _callerFileName = callerFileName;

            // Each manager gets its own randomly named repository, so several workbooks in one
            // Excel session keep separate loggers, and the same name also makes the temp file name
            // unique.
            _repoName = RandomString(8);
            LogFileName = "Log_tmp_" + _repoName + ".txt";
            // The folder path is concatenated directly, so it must end with a path separator or
            // the file lands beside the folder under a prefixed name.
            LogFilePath = folderPath + LogFileName;

            var myRepository = (Hierarchy)LogManager.CreateRepository(_repoName);

            var patternLayout = new PatternLayout();
            patternLayout.ConversionPattern = pattern;
            patternLayout.ActivateOptions();

            var roller = new RollingFileAppender();
            roller.AppendToFile = true;
            roller.File = LogFilePath;
            roller.Layout = patternLayout;
            // Keeps at most 5 rolled backups of 10MB each, besides the current file, so roughly
            // 60MB on disk at most.
            roller.MaxSizeRollBackups = MaxSizeRollBackups;
            roller.MaximumFileSize = "10MB";
            roller.RollingStyle = RollingFileAppender.RollingMode.Size;
            roller.StaticLogFileName = true;
            roller.ImmediateFlush = true;
            // MinimalLock opens and closes the file on every append, so the temp log can be copied
            // or deleted by KillLogger and read by other processes while logging continues.
            roller.LockingModel = new FileAppender.MinimalLock(); //added to force close of filestream after every append
            roller.ActivateOptions(); //end the option setting as we are in code mode not config mode

            myRepository.Root.AddAppender(roller);

            // MemoryAppender is used to get hold of the recent log events,
            // giving the user of the log object a way to respond to events in code.

            // The memory appender keeps every event until popped; without regular reads it grows
            // for the whole session.
            var memoryAppender = new MemoryAppender { Name = RandomString(8) };
            memoryAppender.ActivateOptions();
            myRepository.Root.AddAppender(memoryAppender);

            // Debug is the lowest of the five levels used, so every call reaches both appenders.
            myRepository.Root.Level = log4net.Core.Level.Debug;
            myRepository.Configured = true;

            LogReader = new VbaLogReader(memoryAppender);
            Log = new VbaLog(_repoName);
        }

        public static string RandomString(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            // Eight characters from 36 symbols, e.g. "K3Z09QBA".
            return new string(Enumerable.Repeat(chars, length)
              .Select(s => s[Random.Next(s.Length)]).ToArray());
        }

        public void KillLogger()
        {
            // The repository must be shut down before the copy so the appender has released the
            // temp file; other managers' repositories stay open.
            LogManager.GetRepository(_repoName).Shutdown();

            //Copy Temp log file to a file named after the caller for easier opening.
            var callerLogFileName = _callerFileName + "_LOG.txt";
            // The rolled backups, oldest first, and then the active temp file are joined into the
            // caller log and deleted. An existing caller log is overwritten.
            var backups = Enumerable.Range(1, MaxSizeRollBackups).Reverse().Select(i => LogFilePath + "." + i)
                .Where(System.IO.File.Exists).ToList();
            using (var tempLog = System.IO.File.OpenRead(LogFilePath))
            using (var callerLog = System.IO.File.Create(_folderPath + callerLogFileName))
            {
                foreach (var backup in backups)
                {
                    using (var input = System.IO.File.OpenRead(backup))
                    {
                        input.CopyTo(callerLog);
                    }
                }
                tempLog.CopyTo(callerLog);
            }
            backups.ForEach(System.IO.File.Delete);
            System.IO.File.Delete(LogFilePath);
        }
    }

    public class VbaLogReader
    {
        private MemoryAppender _memoryAppender;

        public VbaLogReader(MemoryAppender memoryAppender)
        {
            _memoryAppender = memoryAppender;
        }

        public int GetNumberOfLoggedEvents()
        {
            // Counting does not remove events; a later pop may return more than this count if
            // logging happened in between.
            return _memoryAppender.GetEvents().Count();
        }

        public string[,] GetAndResetLoggedEventsInMemory()
        {
            // Returns a rowCount by 2 array with the level name in column 0 and the message in
            // column 1; empty memory gives a 0 by 2 array.
            return Convert2DimStringTupleListToArray(GetLoggedEventsAsList());
        }

        private List<Tuple<string, string>> GetLoggedEventsAsList()
        {
            try
            {
                return GetLoggedEvents()
                    .Select(myEvent => Tuple.Create(myEvent.Level.Name, myEvent.RenderedMessage)).ToList();
            }
            catch (Exception ex)
            {
                // Any failure while popping is rethrown as a plain Exception carrying the original
                // type and message.
                throw new Exception(ex.GetType().FullName + " " + ex.Message + ":\r\nlog4net repository not found. Initialize repo by running Log.SetLogger().");
            }
        }

        /// <summary>
        /// This method pops the events in the MemoryAppender. 
        /// Avoid interleaving the methods GetNumberOfLoggedEvents() and GetAndResetLoggedEventsInMemory()
        /// To be sure that GetAndResetLoggedEventsInMemory() will get all the events
        /// </summary>
        /// <returns></returns>
        private IEnumerable<log4net.Core.LoggingEvent> GetLoggedEvents()
        {
            return _memoryAppender.PopAllEvents();
        }

        private static string[,] Convert2DimStringTupleListToArray(List<Tuple<string, string>> inputList)
        {
            var rowCount = inputList.Count;
            var output = new string[rowCount, 2];

            for (var i = 0; i < rowCount; i++)
            {
                output[i, 0] = inputList[i].Item1;
                output[i, 1] = inputList[i].Item2;
            }

            return output;
        }
    }
}
