/*
 * Writes timestamped lines to a log file that is opened lazily on first use and shared through the
 * static Instance. Logs rotate by weekday: each run appends to log.<Day>.txt in the app folder and
 * deletes the next day's file, so the files cycle over seven weekday names. Opening, writing and
 * reopening are serialized by locking on the instance. Debug writes nothing.
 */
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
      var dt = DateTimeOffset.Now;
      var day = string.Empty;
      var nextDay = string.Empty;
      switch (dt.DayOfWeek) {
        case DayOfWeek.Sunday: {
            day = "Sun";
            nextDay = "Mon";
            break;
          }

        case DayOfWeek.Monday: {
            day = "Mon";
            nextDay = "Tue";
            break;
          }

        case DayOfWeek.Tuesday: {
            day = "Tue";
            nextDay = "Wed";
            break;
          }

        case DayOfWeek.Wednesday: {
            day = "Wed";
            nextDay = "Thu";
            break;
          }

        case DayOfWeek.Thursday: {
            day = "Thu";
            nextDay = "Fri";
            break;
          }

        case DayOfWeek.Friday: {
            day = "Fri";
            nextDay = "Sat";
            break;
          }

        case DayOfWeek.Saturday: {
            day = "Sat";
            nextDay = "Sun";
            break;
          }
      }

      // create volatile log files that only last our dayz of life
      try {
        // The file is opened for append, so restarts on the same day add to that day's file.
        fFilePath = Util.MyFolder() + "log." + day + ".txt";
        fStream = new StreamWriter(fFilePath, true);

        // just wipe the tomorrow's log
        var future = Util.MyFolder() + "log." + nextDay + ".txt";
        // Deleting tomorrow's file means that when the week wraps, that weekday's log starts empty
        // instead of growing onto last week's.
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

    /// <summary>
    /// Opens the log if needed and flushes it, so the file on disk holds every line written so far
    /// before its path is returned.
    /// </summary>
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
          // Close followed by Init flushes buffered output and reopens the current day's file in
          // append mode.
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

          // The prefix takes a form like "14:03:07.045 Info " and comes before the message.
          var logIt = DateTime.Now.Hour.ToString("00") + ":" + DateTime.Now.Minute.ToString("00") + ":" + DateTime.Now.Second.ToString("00") + "." + DateTime.Now.Millisecond.ToString("000") + " " + level.ToString() + " ";
          fStream.Write(logIt);
          fStream.WriteLine(str);
          // fFlushAlways starts true, so every line is flushed and not only errors.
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
