/*
 * Runs the logging API end to end against a real folder. Each test gets its own temporary
 * directory and opens a manager through LogBuilder with a fixed layout. It then logs through
 * manager.Log and checks the temporary file, the in-memory reader or the caller's log file. The
 * layout writes each line as "LEVEL source message", so expected lines compare as plain strings.
 * Every test ends with KillLogger on each manager it opened.
 */
using System;
using System.IO;
using Xunit;

namespace log4netAPI.Tests
{
    public class VbaLoggerTests : IDisposable
    {
        private const string Pattern = "%level %logger %message%newline";
        /// <summary>
        /// A fresh GUID folder per test class instance keeps tests apart. It ends in a separator
        /// because the assertions build paths by plain concatenation, such as _folder +
        /// "Book1.xlsm_LOG.txt".
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;

        public VbaLoggerTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // The recursive delete also removes any log files the test left in the folder.
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// The caller file name sets the final log name: "Book1.xlsm" gives "Book1.xlsm_LOG.txt"
        /// once KillLogger runs.
        /// </summary>
        private VbaLogManager Open(string callerFileName = "Book1.xlsm")
        {
            return new LogBuilder().GetLogManager(_folder, callerFileName, Pattern);
        }

        [Fact]
        public void OpeningWritesToARandomTempFileInTheFolder()
        {
            var manager = Open();
            manager.Log.Info("opened", "Workbook");

            // The temporary name is "Log_tmp_" plus eight uppercase letters or digits, for example
            // "Log_tmp_A1B2C3D4.txt".
            Assert.Matches("^Log_tmp_[A-Z0-9]{8}\\.txt$", manager.LogFileName);
            Assert.Equal(_folder + manager.LogFileName, manager.LogFilePath);
            Assert.Equal(new[] { "INFO Workbook opened" }, File.ReadAllLines(manager.LogFilePath));
            manager.KillLogger();
        }

        [Fact]
        public void EachLevelIsLoggedWithGivenOrDefaultSource()
        {
            var manager = Open();
            var log = manager.Log;
            log.Debug("d", "S");
            log.Debug("d");
            log.Info("i", "S");
            log.Info("i");
            log.Warn("w", "S");
            log.Warn("w");
            log.Error("e", "S");
            log.Error("e");
            log.Fatal("f", "S");
            log.Fatal("f");

            // Where the source argument is omitted, the logger column reads "unknownLogger".
            var expected = new[]
            {
                "DEBUG S d", "DEBUG unknownLogger d", "INFO S i", "INFO unknownLogger i", "WARN S w",
                "WARN unknownLogger w", "ERROR S e", "ERROR unknownLogger e", "FATAL S f", "FATAL unknownLogger f"
            };
            Assert.Equal(expected, File.ReadAllLines(manager.LogFilePath));
            manager.KillLogger();
        }

        [Fact]
        public void EmptyMessageThrowsNamingTheMethod()
        {
            var manager = Open();
            var log = manager.Log;
            var calls = new (string Name, Action<string> Call)[]
            {
                ("Debug", m => log.Debug(m)), ("Info", m => log.Info(m)), ("Warn", m => log.Warn(m)),
                ("Error", m => log.Error(m)), ("Fatal", m => log.Fatal(m))
            };
            foreach (var (name, call) in calls)
            {
                var ex = Assert.Throws<ArgumentException>(() => call(""));
                // The message starts with the fully qualified method name and parentheses, for
                // example "log4netAPI.VbaLog.Warn()".
                Assert.StartsWith("log4netAPI.VbaLog." + name + "()", ex.Message);
            }
            // Rejected empty messages add nothing to the in-memory events.
            Assert.Equal(0, manager.LogReader.GetNumberOfLoggedEvents());
            manager.KillLogger();
        }

        [Fact]
        public void ReaderCountsThenPopsRowsInOrder()
        {
            var manager = Open();
            manager.Log.Warn("first");
            manager.Log.Error("second", "Sheet1");

            Assert.Equal(2, manager.LogReader.GetNumberOfLoggedEvents());
            // Counting twice gives the same result, so counting does not drain the events; only
            // GetAndResetLoggedEventsInMemory does.
            Assert.Equal(2, manager.LogReader.GetNumberOfLoggedEvents());
            Assert.Equal(new[,] { { "WARN", "first" }, { "ERROR", "second" } }, manager.LogReader.GetAndResetLoggedEventsInMemory());
            Assert.Equal(0, manager.LogReader.GetNumberOfLoggedEvents());
            // After a reset, the array comes back with 0 rows and 2 columns rather than null.
            // Callers can therefore loop on GetLength(0) without a check.
            var empty = manager.LogReader.GetAndResetLoggedEventsInMemory();
            Assert.Equal(0, empty.GetLength(0));
            Assert.Equal(2, empty.GetLength(1));
            manager.KillLogger();
        }

        [Fact]
        public void KillLoggerCopiesToCallerLogAndDeletesTempFile()
        {
            // The older content must not survive: the caller log is replaced, not appended to.
            File.WriteAllText(_folder + "Book1.xlsm_LOG.txt", "older log\n");
            var manager = Open();
            manager.Log.Info("one");
            manager.Log.Fatal("two");
            manager.KillLogger();

            Assert.Equal(new[] { "INFO unknownLogger one", "FATAL unknownLogger two" }, File.ReadAllLines(_folder + "Book1.xlsm_LOG.txt"));
            Assert.Empty(Directory.GetFiles(_folder, "Log_tmp_*"));
        }

        [Fact]
        public void KillingOneLoggerLeavesTheOtherLogging()
        {
            var first = Open("Book1.xlsm");
            var second = Open("Book2.xlsm");
            first.Log.Info("book1");
            second.Log.Info("before");
            // Both managers share the folder but keep separate temporary files and event lists.
            // Killing one leaves the other logging and counting.
            first.KillLogger();
            second.Log.Info("after");

            Assert.Equal(2, second.LogReader.GetNumberOfLoggedEvents());
            second.KillLogger();
            Assert.Equal(new[] { "INFO unknownLogger book1" }, File.ReadAllLines(_folder + "Book1.xlsm_LOG.txt"));
            Assert.Equal(new[] { "INFO unknownLogger before", "INFO unknownLogger after" }, File.ReadAllLines(_folder + "Book2.xlsm_LOG.txt"));
        }
    }
}
