using System;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;


namespace ModelQueries
{
  class Logger
  {
    private static string logFilePath = "";
    private static string errorLogFilePath = "";
    private static bool flagFullLogMode = false;
    private static StreamWriter logSw = null;
    private static StreamWriter errorSw = null;

    /// <summary>
    /// This must run before any write call, because until then both writers are null and all writes
    /// are ignored.
    /// </summary>
    public static void Initialize()
    {
      // Write the paths of the log files
      logFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Sparx Systems\\EA\\RALSARO.log";
      errorLogFilePath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Sparx Systems\\EA\\RALSARO_Errors.log";

      // Check the setting file to decide the log mode
      flagFullLogMode = IsFullLogMode();

      // Open the log file for writing (Read Only by other process)
      logSw = OpenLogFile(logFilePath);
      if (logSw == null)
      {
        // If we can't open it, append the process id, this allows more simultaneous processes to run
        logFilePath = $"{Path.GetDirectoryName(logFilePath)}\\RALSARO_{Process.GetCurrentProcess().Id}.log";
        logSw = OpenLogFile(logFilePath);
      }
      // Open the error log file for writing (Read Only by other process)
      errorSw = OpenLogFile(errorLogFilePath, false, FileShare.ReadWrite);

      //Output the basic info (beginning of log)
      try
      {
        WriteLog("Initialize", "Initialized");
        OutputOSInfo();
        OutputDllInfo();
        WriteLog("FullLogMode", $"{flagFullLogMode}");
      }
      catch (Exception e)
      {
        WriteError("Logger.Initialize", e);
        ErrorMessages.SetError("");
      }
    }

    /// <summary>
    /// Session logs are truncated and shared read-only, so a second process cannot open the same
    /// file for writing. The error log is appended to and shared read-write, so several processes
    /// can add to it.
    /// </summary>
    private static StreamWriter OpenLogFile(string filePath, bool deleteOldFile = true, FileShare fs = FileShare.Read)
    {
      StreamWriter sw;
      try
      {
        if (deleteOldFile)
        {
          // A file locked by another process makes Delete throw, so this returns null and
          // Initialize falls back to a per-process log name. A missing file does not throw.
          File.Delete(filePath);
        }
        // AutoFlush puts each entry on disk at once, since the writers are never disposed.
        sw = new StreamWriter(new FileStream(filePath, FileMode.Append, FileAccess.Write, fs), System.Text.Encoding.UTF8)
        {
          AutoFlush = true
        };
      }
      catch
      {
        sw = null;
      }
      return sw;
    }

    private static bool IsFullLogMode()
    {
      var iniFileName = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Sparx Systems\\EA\\RALSARO.ini";
      if (!File.Exists(iniFileName))
      {
        return false;
      }

      try
      {
        // Only the first line is checked, ignoring case and surrounding spaces, so "  LOG=True "
        // turns full logging on. An empty file makes First() throw, which yields false.
        return File.ReadLines(iniFileName).First().Trim().ToLower().StartsWith("log=true");
      }
      catch
      {
        return false;
      }
    }

    public static void WriteError(string caller, string content)
    {
      WriteLog(caller, content);
      WriteErrorFile(caller, content);
    }

    /// <summary>
    /// Write a log regardless of flagFullLogMode.
    /// </summary>
    /// <param name="caller">The caller of this method (can be any arbitrary string)</param>
    /// <param name="content">Content of the log</param>
    public static void WriteLog(string caller, string content)
    {
      if (logSw == null)
      {
        return;
      }
      // The line format is "<pid>:<local time to the second>:<caller>::<content>".
      string log = $"{Process.GetCurrentProcess().Id}:{DateTime.Now:yyyy-MM-ddTHH:mm:ss}:{caller}::{content}";
      try
      {
        logSw.WriteLine(log);
      }
      catch
      {
        // ignored
      }
    }

    public static void WriteErrorFile(string caller, string content)
    {
      if (errorSw == null)
      {
        return;
      }
      string log = $"{Process.GetCurrentProcess().Id}:{DateTime.Now:yyyy-MM-ddTHH:mm:ss}:{caller}::{content}";
      try
      {
        errorSw.WriteLine(log);
      }
      catch
      {
        // ignored
      }
    }

    /// <summary>
    /// Write a log only if flagFullLogMode is True.
    /// This is to minimize log file size for normal operation.
    /// Use this to write non-critical logs (e.g. informational logs.).
    /// </summary>
    /// <param name="caller">The caller of this method (can be any arbitrary string)</param>
    /// <param name="content">Content of the log</param>
    public static void WriteFullLog(string caller, string content)
    {
      if (!flagFullLogMode)
      {
        return;
      }
      WriteLog(caller, content);
    }

    public static void WriteLog(string caller, Exception e)
    {
      // The HResult is printed as hex, so -2147024894 becomes "(80070002)".
      WriteLog(caller, $"({e.HResult:X}) {e.Message}");
    }

    public static void WriteError(string caller, Exception e)
    {
      WriteError(caller, $"({e.HResult:X}) {e.Message}");
    }

    private static void OutputOSInfo()
    {
      var env = System.Environment.OSVersion;
      WriteLog("Version.Major", $"{env.Version.Major}");
      WriteLog("Version.Minor", $"{env.Version.Minor}");
      WriteLog("Version.Build", $"{env.Version.Build}");
      WriteLog("ServicePack", env.ServicePack);
      WriteLog("Platform", $"{env.Platform}");
      WriteLog("Language", CultureInfo.CurrentCulture.Name);
    }

    private static void OutputDllInfo()
    {
      var info = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
      WriteLog("DLLInfo", info.ToString());

      // EA Install Path
      var installPath = GetInstallPath();
      if (installPath == "")
      {
        return;
      }
      WriteLog("InstallPath", installPath);

      // DLL info of EA.exe
      var paths = installPath.Split(',');
      foreach (string p in paths)
      {
        if (p.Trim() == "")
        {
          continue;
        }
        var dir = new DirectoryInfo(p.Trim());
        var flInfo = dir.GetFiles("*");
        foreach (var fi in flInfo)
        {
          if (fi.Name == "EA.exe")
          {
            WriteLog("Version", GetFileVersion(fi.FullName) ?? "");
            WriteLog("Created", $"{fi.CreationTime}");
            WriteLog("Modified", $"{fi.LastWriteTime}");
          }
        }
      }
    }

    private static string GetFileVersion(string path)
    {
      var myFileVersionInfo = FileVersionInfo.GetVersionInfo(path);
      // The version is printed as major.minor.build.private, such as "16.1.1628.0".
      return $"{myFileVersionInfo.FileMajorPart}.{myFileVersionInfo.FileMinorPart}.{myFileVersionInfo.FileBuildPart}.{myFileVersionInfo.FilePrivatePart}";
    }

    private static String GetInstallPath()
    {
      //EA64
      RegistryKey rkey = Registry.CurrentUser.OpenSubKey(@"Software\Sparx Systems\EA64\EA", false);
      var installPath64 = (string)rkey?.GetValue("Install Path");
      if (installPath64 == null)
      {
        installPath64 = "";
      }
      rkey?.Close();
      // The result is "<EA64 path>,<EA400 path>", and either part may be empty. Empty parts are
      // skipped when the string is split.
      var tempo = installPath64 + ",";

      //EA
      rkey = Registry.CurrentUser.OpenSubKey(@"Software\Sparx Systems\EA400\EA", false);
      // A missing key or value adds null, which concatenates as an empty string.
      var installPath = tempo + (string)rkey?.GetValue("Install Path");
      rkey?.Close();

      return installPath;
    }
  }
}
