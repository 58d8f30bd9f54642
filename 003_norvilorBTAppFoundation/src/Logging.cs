/*
 * Wraps NLog as a process-wide logger that writes to a size-archived file and to the console.
 * Initialize must run once before Instance is read, because Instance throws until then. Log drops
 * entries below an adjustable minimum level and hands the rest to NLog as LogEntry objects. The
 * file can be read back whole or newest line first, and Reset wipes the log directory and starts
 * again in the same place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace norvilor.BTApp.Foundation {

  // ******************************************************
  // Logging uses NLog for .NET https://nlog-project.org/
  // ******************************************************
  public class Logging {

    public string LogFileDirectory { get; }

    public string LogFileName { get { return @"app.txt"; } }

    public string LogFilePath { get { return Path.Combine(LogFileDirectory, LogFileName); } }

    public string RelativeLogArchiveFolderPath { get { return "/logarchives"; } }

    private Logger logger;

    private static Logging instance = null;
    private static readonly object singletonLock = new object();

    public static Logging Instance {
      get {
        lock (singletonLock) {
          if (instance == null) {
            throw new InvalidOperationException("You must call Initialize first before accessing this class.");
          }
          return instance;
        }
      }
    }

    /// <summary>
    /// Entries below this are dropped. The default is Info, so Debug and Trace are discarded until
    /// ChangeLogLevel lowers it.
    /// </summary>
    private LogLevel minimumlevel = LogLevel.Info;

    /// <summary>
    /// LogFileDirectory is set first because LogFilePath, which the file target uses, is built from
    /// it.
    /// </summary>
    private Logging(string logDirectory) {
      LogFileDirectory = logDirectory;

      LoggingConfiguration config = new LoggingConfiguration();

      // Archives the file once it passes 1 MB and keeps five archives; the file stays open between
      // writes.
      FileTarget fileTarget = new FileTarget() {
        ArchiveAboveSize = 1048576, // 1 MB
        ArchiveNumbering = ArchiveNumberingMode.DateAndSequence,
        AutoFlush = false,
        ConcurrentWrites = false,
        EnableFileDelete = true,
        FileName = LogFilePath,
        KeepFileOpen = true,
        Layout = "${longdate}|${level:uppercase=true}|${message}",
        MaxArchiveFiles = 5,
        OpenFileFlushTimeout = 5
      };

      ConsoleTarget consoleTarget = new ConsoleTarget() {
        DetectConsoleAvailable = true,
        Layout = "//// APPLOG - ${level:uppercase=true} - ${message}",
      };

      // Both targets take every level; filtering is left to minimumlevel in Log.
      config.AddRuleForAllLevels(fileTarget);
      config.AddRuleForAllLevels(consoleTarget);

      LogManager.Configuration = config;
      logger = LogManager.GetCurrentClassLogger();
    }

    public static void Initialize(string logFileDirectory) {
      lock (singletonLock) {
        if (instance == null) {
          instance = new Logging(logFileDirectory);
        } else {
          // A second call keeps the first instance and its directory and only logs an error.
          Instance.Log($"Attempt to call Initialize, but was already Initialized", LogLevel.Error);
        }
      }
    }

    public static bool IsInitialized { get { return instance != null; } }

    public void Log(string message, LogLevel level, [CallerMemberName] string name = "", [CallerFilePath] string path = "", [CallerLineNumber] int line = 0) {
      if (minimumlevel <= level) {
        LogEntry entry = new LogEntry(message, level, name, line);

        // The entry is the message object, so its ToString text fills ${message} in both layouts.
        logger.Log(level, entry);
      }
    }

    public void Log(string message, [CallerMemberName] string name = "", [CallerFilePath] string path = "", [CallerLineNumber] int line = 0) {
      Log(message, LogLevel.Info, name, path, line);
    }

    public void LogException(Exception exception, [CallerMemberName] string name = "", [CallerFilePath] string path = "", [CallerLineNumber] int line = 0) {
      Log(exception.ToString(), LogLevel.Error, name, path, line);
    }

    public String ReadLog() {
      if (!File.Exists(LogFilePath)) {
        return String.Empty;
      }

      // FileShare.ReadWrite lets this read open the file while NLog keeps it open for writing.
      using (var fileStream = new FileStream(LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
      using (var fileReader = new StreamReader(fileStream, Encoding.UTF8)) {
        return fileReader.ReadToEnd();
      }
    }

    public String ReadLogInverted() {
      if (!File.Exists(LogFilePath)) {
        return String.Empty;
      }

      List<String> lines = new List<String>();

      using (var fileStream = new FileStream(LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
      using (var fileReader = new StreamReader(fileStream, Encoding.UTF8)) {
        String line;

        while ((line = fileReader.ReadLine()) != null) {
          lines.Add(line);
        }
      }

      // After reversing, the newest entries come first.
      lines.Reverse();

      return String.Join(Environment.NewLine, lines);
    }

    public void Shutdown() {
      LogManager.Shutdown();
    }
    
    public void Flush() {
      LogManager.Flush();
    }

    public void ChangeLogLevel(LogLevel newLevel) {
      minimumlevel = newLevel;
    }

    /// <summary>
    /// The directory is taken before the instance is dropped. With no instance it is null, and
    /// nothing is deleted or created again. Deletion errors are ignored. Initialize re-enters
    /// singletonLock on the same thread, which C# allows.
    /// </summary>
    public static void Reset() {
      lock (singletonLock) {
        string logFileDirectory = instance?.LogFileDirectory;
        bool reinitialize = false;

        if (IsInitialized) {
          instance.Shutdown();
          instance = null;
          reinitialize = true;
        }

        try {
          if (Directory.Exists(logFileDirectory)) {
            Directory.Delete(logFileDirectory, true);
          }
        } catch (Exception) {
          // do nothing
        } finally {
          if (reinitialize) {
            Initialize(logFileDirectory);
          }
        }
      }
    }
  }
}
