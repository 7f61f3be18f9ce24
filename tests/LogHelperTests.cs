/*
 * Tests a static LogHelper facade in two ways. The static constructor moves the test process into
 * a fresh temporary folder and writes a log4net config there that sends every level to one file,
 * so the in-process tests can read that file back and find their own lines. Other tests start the
 * built example program through dotnet, each in its own folder, and check which config it takes or
 * creates and where it writes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    ///     LogHelper configures itself once per process, so the tests that log here share one config
    ///     in a temporary working folder and run one at a time; the others run the example in a child
    ///     process with a working folder of their own.
    /// </summary>
    public class LogHelperTests
    {
        private static readonly string LogFile;

        static LogHelperTests()
        {
            // This must come first because the relative config name written next, and the working
            // folder LogHelper reads its config from, both resolve against the current directory.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            // Resolved once to an absolute path, so it can go into config text and be read back by
            // later tests.
            LogFile = Path.GetFullPath("test.log");
            File.WriteAllText("log4net.config", Config(LogFile, "%level %logger %message%n"));
        }

        /// <summary>
        /// Root is set to ALL with a single FileAppender, so every level reaches the one file; the
        /// file path and pattern are spliced into the XML as given.
        /// </summary>
        private static string Config(string file, string pattern)
        {
            return $"""
                <log4net>
                  <root>
                    <level value="ALL" />
                    <appender-ref ref="File" />
                  </root>
                  <appender name="File" type="log4net.Appender.FileAppender">
                    <file value="{file}" />
                    <layout type="log4net.Layout.PatternLayout">
                      <conversionPattern value="{pattern}" />
                    </layout>
                  </appender>
                </log4net>
                """;
        }

        /// <summary>
        /// The dll is taken from beside the test assembly, and ArgumentList passes each argument as
        /// one item without quoting; requiring exit code 0 makes a crash in the child fail here
        /// rather than show up later as a missing file.
        /// </summary>
        private static void RunExample(string folder, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using var process = Process.Start(start);
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }

        [Fact]
        public void FirstUseWithoutConfigWritesDefaultAndLogsToDatedFile()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            RunExample(folder, "first", "second");
            Assert.True(File.Exists(Path.Combine(folder, "log4net.config")));
            // With no config present, the example is expected to write one and log to a file named
            // by the local date as year-month-day.
            var log = File.ReadAllText(Path.Combine(folder, DateTime.Now.ToString("yyyy-MM-dd") + ".log"));
            var nl = Environment.NewLine;
            Assert.Contains("【日志级别】INFO", log);
            // Each argument comes out on its own line after the label; for "first" and "second"
            // that is label, newline, first, newline, second, newline.
            Assert.Contains($"【错误描述】{nl}first{nl}second{nl}", log);
        }

        [Fact]
        public void ExistingConfigIsTakenInOrderAndNoneIsWritten()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            // Only an App_Data config exists at first, so it must be used and no default written
            // to the working folder.
            Directory.CreateDirectory(Path.Combine(folder, "App_Data"));
            File.WriteAllText(Path.Combine(folder, "App_Data", "log4net.config"),
                Config(Path.Combine(folder, "app_data.log"), "%message%n"));
            RunExample(folder, "from-app-data");
            Assert.Contains("from-app-data", File.ReadAllText(Path.Combine(folder, "app_data.log")));
            Assert.False(File.Exists(Path.Combine(folder, "log4net.config")));

            // Once a working-folder config also exists, it takes precedence over App_Data.
            File.WriteAllText(Path.Combine(folder, "log4net.config"),
                Config(Path.Combine(folder, "working.log"), "%message%n"));
            RunExample(folder, "from-working-folder");
            Assert.Contains("from-working-folder", File.ReadAllText(Path.Combine(folder, "working.log")));
            Assert.DoesNotContain("from-working-folder", File.ReadAllText(Path.Combine(folder, "app_data.log")));
        }

        [Fact]
        public void EachLevelWritesItsTextLinesAtThatLevel()
        {
            // A fresh GUID lets each test find its own lines in a file other tests also append to.
            var marker = Guid.NewGuid().ToString();
            LogHelper.Fatal(marker, "FATAL");
            LogHelper.Error(MethodBase.GetCurrentMethod(), marker, "ERROR");
            LogHelper.Warn(marker, "WARN");
            LogHelper.Info(MethodBase.GetCurrentMethod(), marker, "INFO");
            LogHelper.Debug(marker, "DEBUG");
            var log = File.ReadAllText(LogFile);
            foreach (var level in new[] { "FATAL", "ERROR", "WARN", "INFO", "DEBUG" })
            {
                // Each level's line holds the marker, and the next line is just the level name, so
                // the second text argument is written on its own line.
                Assert.Matches(new Regex($"(?m)\\b{level} \\S+ {marker}\r?\n{level}\r?$"), log);
            }
        }

        [Fact]
        public void LoggerIsTheClassDeclaringTheGivenMethod()
        {
            var marker = Guid.NewGuid().ToString();
            LogHelper.Info(MethodBase.GetCurrentMethod(), "with " + marker);
            // With no method given, the logger is named after the helper's own type.
            LogHelper.Info("without " + marker);
            var log = File.ReadAllText(LogFile);
            Assert.Contains($"INFO Tests.LogHelperTests with {marker}", log);
            Assert.Contains($"INFO System.LogHelper without {marker}", log);
        }

        [Fact]
        public void ExceptionBlocksComeOutermostFirstThenTheTextLines()
        {
            var marker = Guid.NewGuid().ToString();
            Exception ex;
            try
            {
                throw new ApplicationException("outer " + marker, new InvalidOperationException("inner " + marker));
            }
            catch (ApplicationException caught)
            {
                ex = caught;
            }
            LogHelper.Warn(MethodBase.GetCurrentMethod(), ex, "text " + marker);
            LogHelper.Fatal(MethodBase.GetCurrentMethod(), ex);
            var log = File.ReadAllText(LogFile);
            var nl = Environment.NewLine;
            var outer = log.IndexOf($"异常消息：outer {marker}{nl}异常类型：System.ApplicationException{nl}异常方法：", StringComparison.Ordinal);
            var stack = log.IndexOf("异常堆栈：", outer, StringComparison.Ordinal);
            var inner = log.IndexOf($"{nl}内部异常：{nl}异常消息：inner {marker}{nl}异常类型：System.InvalidOperationException{nl}", StringComparison.Ordinal);
            var text = log.IndexOf($"{nl}text {marker}{nl}", StringComparison.Ordinal);
            // The order checked is: outer message, type and method, then its stack, then the
            // labelled inner exception, then the text line last.
            Assert.True(outer >= 0 && outer < stack && stack < inner && inner < text, log);
            Assert.Matches(new Regex($"(?m)\\bFATAL \\S+ 异常消息：outer {marker}\r?$"), log.Substring(text));
        }

        [Fact]
        public void EditedConfigTakesEffectWithoutRestart()
        {
            var marker = Guid.NewGuid().ToString();
            LogHelper.Info(marker);
            // This also leaves the shared config with the "reloaded" prefix; the other tests still
            // match because they use Contains or a word boundary before the level.
            File.WriteAllText("log4net.config", Config(LogFile, "reloaded %level %logger %message%n"));
            // A config change is not seen at once, so this logs up to 100 times at 100 ms
            // intervals, about ten seconds, until a line shows the new prefix.
            for (var i = 0; i < 100 && !File.ReadAllText(LogFile).Contains("reloaded INFO"); i++)
            {
                Thread.Sleep(100);
                LogHelper.Info(marker);
            }
            Assert.Contains("reloaded INFO", File.ReadAllText(LogFile));
        }

        [Fact]
        public void NullMethodThrowsBeforeAnythingIsWritten()
        {
            var marker = Guid.NewGuid().ToString();
            Assert.Throws<ArgumentOutOfRangeException>(() => LogHelper.Error((MethodBase)null, marker));
            // The marker's absence shows the null check fails before anything reaches the file.
            Assert.DoesNotContain(marker, File.ReadAllText(LogFile));
        }
    }
}
