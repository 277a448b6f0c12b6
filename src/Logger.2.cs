using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using static System.Net.WebRequestMethods;
using XmlCDataSection = System.Xml.XmlCDataSection;

namespace SylaTra {
  /// <summary>
  /// Logger only logs if it's initialised.
  /// </summary>
  public class Logger {
    public enum Level {
      Debug, Info, Error
    }
    
    public static readonly Logger Instance = new Logger();
    
    private string fLogFileNamePattern = "Log";
    private string fFilePath = string.Empty;
    private StreamWriter fStream;
    private bool fFirst = true;
    private bool fFlushAlways = true;

    public Logger() {
    }

    private void Init() {
      var datey = DateTimeOffset.Now;
      var dayyy = string.Empty;
      var dayyy1 = string.Empty;
      switch (datey.DayOfWeek) {
        case DayOfWeek.Sunday: {
            dayyy = "Sun";
            dayyy1 = "Mon";
            break;
          }

        case DayOfWeek.Monday: {
            dayyy = "Mon";
            dayyy1 = "Tue";
            break;
          }

        case DayOfWeek.Tuesday: {
            dayyy = "Tue";
            dayyy1 = "Wed";
            break;
          }

        case DayOfWeek.Wednesday: {
            dayyy = "Wed";
            dayyy1 = "Thu";
            break;
          }

        case DayOfWeek.Thursday: {
            dayyy = "Thu";
            dayyy1 = "Fri";
            break;
          }

        case DayOfWeek.Friday: {
            dayyy = "Fri";
            dayyy1 = "Sat";
            break;
          }

        case DayOfWeek.Saturday: {
            dayyy = "Sat";
            dayyy1 = "Sun";
            break;
          }
      }

      // create volatile log files that only last our dayz of life
      try {
        fFilePath = Util.MyFolder() + "log." + dayyy + ".txt";
        fStream = new StreamWriter(fFilePath, true);

        // just wipe the tomorrow's log
        var future = Util.MyFolder() + "log." + dayyy1 + ".txt";
        if (System.IO.File.Exists(future)) {
          System.IO.File.Delete(future);
        }
      } catch (Exception ex) {
      }

      // if failed to create the dayz log
      if (fStream == null) {
        try {
          // create a plain log
          fFilePath = fLogFileNamePattern + ".txt";
          fStream = new StreamWriter(fFilePath, true);
        } catch (Exception ex) {
        }
      }
    }

    internal static string Path() {
      lock (Instance) {
        if (Instance.fStream == null) {
          Instance.Init();
        }
        Flush();
        return Instance.fFilePath;
      }
    }

    internal void ViewLog() {
      try {
        lock (this) {
          if (fStream == null) {
            Init();
          }
          Close();        
          Init();
        }
      } catch (Exception ex) {
      }
    }

    internal void Debug(string str) {
    }

    internal void Error(string str) {
      LogPrint(Level.Error, str);
    }

    internal void Info(string str) {
      LogPrint(Level.Info, str);
    }

    private void LogPrint(Level level, string str) {
      try {
        lock (this) {
          if (fStream == null) {
            Init();
          }
          if (fStream == null) {
            return;
          }

          var logIt = DateTime.Now.Hour.ToString("00") + ":" + DateTime.Now.Minute.ToString("00") + ":" + DateTime.Now.Second.ToString("00") + "." + DateTime.Now.Millisecond.ToString("000") + " " + level.ToString() + " ";
          fStream.Write(logIt);
          fStream.WriteLine(str);
          if (fFlushAlways || level == Level.Error) {
            fStream.Flush();
          }
        }
      } catch (Exception ex) {
        if (fFirst) {
          fFirst = false;
        }
      }
    }

    internal void Close() {
      if (fStream == null) return;

      try {
        fStream.Close();
        fStream = null;
      } catch (Exception ex) {
      }
    }

    internal static void Flush() {
      if (Instance.fStream == null) return;
      Instance.fStream.Flush();
    }
  }
}
