/*
 * Wraps log4net behind static level methods that all write into one named repository. On first
 * use, the static constructor looks for log4net.config in four places in turn and loads the first
 * one found. If none is found, it writes a default config to the current directory and loads that.
 * Every public overload forwards to LogBase, which picks a logger by the declaring type of the
 * given method, builds the text with FormatMessageString and writes it at the chosen level.
 * Because the static constructor finishes before any overload runs, the repository exists before
 * LogBase asks it for a logger.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Text;
using log4net;
using log4net.Config;

namespace System
{
    /// <summary>
    ///     log4net日志帮助类
    /// </summary>
    public static class LogHelper
    {
        /// <summary>
        ///     日志仓库区分键
        /// </summary>
        private const string Repository = "Telretia.Helper.Logging.Core";

        /// <summary>
        ///     静态构造器
        /// </summary>
        static LogHelper()
        {
            // Search order is the current directory, its App_Data, the application base directory,
            // then its App_Data, and the first existing file wins.
            var log4NetConfigFile = Path.Combine(Directory.GetCurrentDirectory(), "log4net.config");
            if (File.Exists(log4NetConfigFile))
            {
                Init(log4NetConfigFile);
                return;
            }
            log4NetConfigFile = Path.Combine(Directory.GetCurrentDirectory(), "App_Data", "log4net.config");
            if (File.Exists(log4NetConfigFile))
            {
                Init(log4NetConfigFile);
                return;
            }
            log4NetConfigFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log4net.config");
            if (File.Exists(log4NetConfigFile))
            {
                Init(log4NetConfigFile);
                return;
            }
            log4NetConfigFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "log4net.config");
            if (File.Exists(log4NetConfigFile))
            {
                Init(log4NetConfigFile);
                return;
            }
            // Reached only when all four lookups failed, so the default is generated into the
            // first location searched, where later runs find it at the first step.
            log4NetConfigFile = Path.Combine(Directory.GetCurrentDirectory(), "log4net.config");
            if (!File.Exists(log4NetConfigFile))
            {
                // Default setup: root logs every level to a rolling file appender. The file value
                // is only a directory with a trailing separator, and staticLogFileName is false,
                // so each file name comes from datePattern, giving one .log file per day.
                // Composite style also rolls by size at 5MB and keeps up to 30 backups.
                var log4NetConfigContent = $"""
                    <?xml version="1.0" encoding="utf-8" ?>
                    <configuration>
                      <configSections>
                        <section name="log4net" type="log4net.Config.Log4NetConfigurationSectionHandler,log4net" />
                      </configSections>
                      <log4net>
                        <root>
                          <level value="All" />
                          <appender-ref ref="RollingLogFileAppender" />
                        </root>
                        <appender name="RollingLogFileAppender" type="log4net.Appender.RollingFileAppender">
                          <encoding value="utf-8" />
                          <file value="{Directory.GetCurrentDirectory()}{Path.DirectorySeparatorChar}" />
                          <appendToFile value="true" />
                          <maxSizeRollBackups value="30" />
                          <maximumFileSize value="5MB" />
                          <!-- <lockingModel type="log4net.Appender.FileAppender+InterProcessLock" /> -->
                          <lockingModel type="log4net.Appender.FileAppender+MinimalLock" />
                          <rollingStyle value="Composite" />
                          <staticLogFileName value="false" />
                          <datePattern value="yyyy-MM-dd'.log'" />
                          <layout type="log4net.Layout.PatternLayout">
                            <conversionPattern value="%n＝＝＝＝＝＝＝＝＝＝＝＝＝＝＝＝＝＝＝＝
                    %n【日志级别】%-5level
                    %n【记录时间】%date
                    %n【线程编号】[%thread]
                    %n【执行时间】[%r]毫秒
                    %n【错误描述】%n%message" />
                          </layout>
                        </appender>
                      </log4net>
                    </configuration>
                    """;
                // Overwrites rather than appends, and the using block closes the writer so the
                // content is flushed to disk before Init reads it.
                using (var sw = new StreamWriter(log4NetConfigFile, false, Encoding.UTF8))
                {
                    sw.Write(log4NetConfigContent);
                }

                // The generated file is loaded the same way as a found one.
                Init(log4NetConfigFile);
            }
        }

        /// <summary>
        ///     初始化log4net日志
        /// </summary>
        /// <param name="path">The path.</param>
        private static void Init(string path)
        {
            // Creates the repository under the Repository key and watches the file, so edits to
            // the config are picked up while the process runs. Init is only called from the static
            // constructor, so the repository is created once.
            XmlConfigurator.ConfigureAndWatch(LogManager.CreateRepository(Repository), new FileInfo(path));
        }

        /// <summary>
        ///     记录日志
        /// </summary>
        private static void LogBase(MethodBase methodBase, Log4NetLevel level, Exception ex, params string[] values)
        {
            // A null method cannot supply a declaring type for the logger name, so it is rejected,
            // with the level passed as the reported value.
            if (methodBase == null)
            {
                throw new ArgumentOutOfRangeException(nameof(methodBase), level, null);
            }
            // Loggers are keyed by class, not method, so all methods of one class share a logger
            // and its config rules.
            var log = LogManager.GetLogger(Repository, methodBase.DeclaringType);

            var message = FormatMessageString(ex, values);

            // Debug shares its branch with default, so any level value outside the five members is
            // written at Debug.
            switch (level)
            {
                case Log4NetLevel.Fatal:
                    log.Fatal(message);
                    break;

                case Log4NetLevel.Error:
                    log.Error(message);
                    break;

                case Log4NetLevel.Warn:
                    log.Warn(message);
                    break;

                case Log4NetLevel.Info:
                    log.Info(message);
                    break;

                case Log4NetLevel.Debug:
                default:
                    log.Debug(message);
                    break;
            }
        }
        
        /// <summary>
        /// GetCurrentMethod here returns this Error method itself, so the logger is named after
        /// LogHelper rather than the caller.
        /// </summary>
        public static void Error(params string[] msg)
        {
            LogBase(MethodBase.GetCurrentMethod(), Log4NetLevel.Error, null, msg);
        }
        /// <summary>
        /// Passing MethodBase.GetCurrentMethod() from the calling method makes the logger name that
        /// caller's class.
        /// </summary>
        public static void Error(MethodBase methodBase, params string[] msg)
        {
            LogBase(methodBase, Log4NetLevel.Error, null, msg);
        }
        public static void Error(MethodBase methodBase, Exception ex)
        {
            // The null array reaches FormatMessageString as values == null, so only the exception
            // chain is written.
            LogBase(methodBase, Log4NetLevel.Error, ex, null);
        }
        public static void Error(MethodBase methodBase, Exception ex, params string[] msg)
        {
            LogBase(methodBase, Log4NetLevel.Error, ex, msg);
        }



        public static void Fatal(params string[] msg)
        {
            // Like the other parameterless overloads, this logs under LogHelper's own type.
            LogBase(MethodBase.GetCurrentMethod(), Log4NetLevel.Fatal, null, msg);
        }
        public static void Fatal(MethodBase methodBase, params string[] msg)
        {
            LogBase(methodBase, Log4NetLevel.Fatal, null, msg);
        }
        public static void Fatal(MethodBase methodBase, Exception ex)
        {
            LogBase(methodBase, Log4NetLevel.Fatal, ex, null);
        }
        public static void Fatal(MethodBase methodBase, Exception ex, params string[] msg)
        {
            LogBase(methodBase, Log4NetLevel.Fatal, ex, msg);
        }


        public static void Warn(params string[] msg)
        {
            // Same forwarding pattern as Error, differing only in the level passed.
            LogBase(MethodBase.GetCurrentMethod(), Log4NetLevel.Warn, null, msg);
        }
        public static void Warn(MethodBase methodBase, params string[] msg)
        {
            LogBase(methodBase, Log4NetLevel.Warn, null, msg);
        }
        public static void Warn(MethodBase methodBase, Exception ex)
        {
            LogBase(methodBase, Log4NetLevel.Warn, ex, null);
        }
        public static void Warn(MethodBase methodBase, Exception ex, params string[] msg)
        {
            LogBase(methodBase, Log4NetLevel.Warn, ex, msg);
        }


        public static void Info(params string[] msg)
        {
            // Info and Debug are enabled by the default config's All root level.
            LogBase(MethodBase.GetCurrentMethod(), Log4NetLevel.Info, null, msg);
        }
        public static void Info(MethodBase methodBase, params string[] msg)
        {
            LogBase(methodBase, Log4NetLevel.Info, null, msg);
        }
        public static void Info(MethodBase methodBase, Exception ex)
        {
            LogBase(methodBase, Log4NetLevel.Info, ex, null);
        }
        public static void Info(MethodBase methodBase, Exception ex, params string[] msg)
        {
            LogBase(methodBase, Log4NetLevel.Info, ex, msg);
        }


        public static void Debug(params string[] msg)
        {
            // Any level the config filters out is dropped by log4net after the message text has
            // already been built.
            LogBase(MethodBase.GetCurrentMethod(), Log4NetLevel.Debug, null, msg);
        }
        public static void Debug(MethodBase methodBase, params string[] msg)
        {
            LogBase(methodBase, Log4NetLevel.Debug, null, msg);
        }
        public static void Debug(MethodBase methodBase, Exception ex)
        {
            LogBase(methodBase, Log4NetLevel.Debug, ex, null);
        }
        public static void Debug(MethodBase methodBase, Exception ex, params string[] msg)
        {
            LogBase(methodBase, Log4NetLevel.Debug, ex, msg);
        }

        /// <summary>
        /// Walks the exception chain from outer to innermost, then appends each extra string on its
        /// own line. For an exception with one inner exception and values {"a"}, the result is the
        /// outer block, the inner-exception header, the inner block, then "a". A null exception
        /// with no values gives an empty string.
        /// </summary>
        private static string FormatMessageString(this Exception ex, params string[] values)
        {
            var sb = new StringBuilder();
            while (ex != null)
            {
                sb.AppendLine($"异常消息：{ex.Message}");
                sb.AppendLine($"异常类型：{ex.GetType().FullName}");
                // TargetSite can be null, for example for an exception that was created but never
                // thrown, and the null-conditional then writes an empty method name.
                sb.AppendLine($"异常方法：{ex.TargetSite?.Name}");
                sb.AppendLine($"异常来源：{ex.Source}");
                // StackTrace is null for exceptions that were never thrown, so the line is omitted
                // rather than printed empty.
                if (ex.StackTrace != null)
                {
                    sb.AppendLine($"异常堆栈：{ex.StackTrace}");
                }

                // The header is written only when another exception follows, so the last block has
                // no dangling header.
                if (ex.InnerException != null)
                {
                    sb.AppendLine("内部异常：");
                }
                ex = ex.InnerException;
            }
            // Covers both a null array and an empty one. A null element inside the array still
            // adds an empty line.
            if (values is { Length: > 0 })
            {
                foreach (var s in values)
                {
                    sb.AppendLine(s);
                }
            }
            // Trim drops the trailing newline left by the last AppendLine, as well as any leading
            // or trailing whitespace in the first and last entries.
            return sb.ToString().Trim();
        }
    }

    /// <summary>
    ///     日志等级
    /// </summary>
    /// <remarks>
    ///     OFF    日志记录关
    ///     FATAL  非常严重错误
    ///     ERROR  错误
    ///     WARN   警告
    ///     INFO   消息
    ///     DEBUG  调试
    /// </remarks>
    internal enum Log4NetLevel
    {
        /// <summary>
        ///     非常严重错误
        /// </summary>
        [Description("非常严重错误")] Fatal = 0,

        /// <summary>
        ///     错误
        /// </summary>
        [Description("错误")] Error = 1,

        /// <summary>
        ///     警告
        /// </summary>
        [Description("警告")] Warn = 2,

        /// <summary>
        ///     消息
        /// </summary>
        [Description("消息")] Info = 3,

        /// <summary>
        ///     调试
        /// </summary>
        [Description("调试")] Debug = 4
    }
}
