/*
 * Keeps one log file per weekday, log.Sun.txt through log.Sat.txt, in Util.MyFolder, through a
 * single shared Logger that opens its file on first use. Opening the current day's file also
 * deletes the next day's file, so each name starts empty when its day comes round. Info and Error
 * lines get a time and level prefix and are written under a lock. If no file can be opened, the
 * lines are dropped.
 */
using System;
using System.IO;


namespace SylaTra
{
    public class Logger
    {
        static public readonly Logger Instance = new Logger();
        public enum Level { Debug, Info, Error };

        StreamWriter stream_ = null;
        string prefix_ = "Log";
        string logName_ = String.Empty;
        bool showExc = true;
        bool flush = true;

        void Init()
        {
            var dt = DateTimeOffset.Now;
            string day = String.Empty;
            string nextDay = String.Empty;

            switch (dt.DayOfWeek)
            {
                case DayOfWeek.Sunday:
                    day = "Sun"; nextDay = "Mon";
                    break;
                case DayOfWeek.Monday:
                    day = "Mon"; nextDay = "Tue";
                    break;
                case DayOfWeek.Tuesday:
                    day = "Tue"; nextDay = "Wed";
                    break;
                case DayOfWeek.Wednesday:
                    day = "Wed"; nextDay = "Thu";
                    break;
                case DayOfWeek.Thursday:
                    day = "Thu"; nextDay = "Fri";
                    break;
                case DayOfWeek.Friday:
                    day = "Fri"; nextDay = "Sat";
                    break;
                case DayOfWeek.Saturday:
                    day = "Sat"; nextDay = "Sun";
                    break;
            }

            try
            {
                // MyFolder is joined without a separator, so it must end in one. The day is fixed
                // when the stream opens, so a stream kept open past midnight keeps writing to the
                // earlier day's file.
                logName_ = Util.MyFolder() + "log." + day + ".txt";
                stream_ = new StreamWriter(logName_, true);

                var nextfile = Util.MyFolder() + "log." + nextDay + ".txt";
                if (File.Exists(nextfile))
                {
                    File.Delete(nextfile);
                }
            }
            catch (Exception)
            {
            }

            if (stream_ == null)
            {
                try
                {
                    // The fallback is a relative Log.txt, resolved against the current working
                    // directory.
                    logName_ = prefix_ + ".txt";
                    stream_ = new StreamWriter(logName_, true);
                }
                catch (Exception)
                {
                }
            }
        }

        internal static string Path()
        {
            lock (Instance)
            {
                if (Instance.stream_ == null)
                    Instance.Init();
                // Flushing first makes every buffered line visible to whatever opens the returned
                // file.
                Flush();
                return Instance.logName_;
            }
        }

        internal void ViewLog()
        {
            try
            {
                lock (this)
                {
                    if (stream_ == null)
                    {
                        Init();
                    }

                    // Closing and reopening flushes all output, chooses the weekday file again and
                    // clears the next day's file.
                    Close();

                    Init();
                }
            }
            catch (Exception)
            {
            }
        }

        internal void Debug(String str)
        {
        }
        internal void Error(String str)
        {
            LogPrint(Level.Error, str);
        }
        internal void Info(String str)
        {
            LogPrint(Level.Info, str);
        }

        void LogPrint(Level level, String str)
        {
            try
            {
                // The lock covers the lazy Init as well as the write, so concurrent first calls
                // open only one stream.
                lock (this)
                {
                    if (stream_ == null)
                    {
                        Init();
                    }

                    if (stream_ == null)
                    {
                        return;
                    }

                    // The prefix looks like 09:05:03.042 Info, followed by a space and then the
                    // message.
                    string ld = (
                        (string.Format("{0:00}", DateTime.Now.Hour) + ":" +
                        string.Format("{0:00}", DateTime.Now.Minute) + ":" +
                        string.Format("{0:00}", DateTime.Now.Second) + "." +
                        string.Format("{0:000}", DateTime.Now.Millisecond)) + " " +
                           level.ToString()) + " ";

                    stream_.Write(ld);
                    stream_.WriteLine(str);
                    // flush is always true here, so every line is flushed. Error lines would be
                    // flushed even if it were false.
                    if (flush || level == Level.Error) stream_.Flush();
                }
            }
            catch (Exception)
            {
                if (showExc)
                {
                    showExc = false;
                }
            }
        }

        internal void Close()
        {
            if (stream_ == null)
            {
                return;
            }

            try
            {
                stream_.Close();
                stream_ = null;
            }
            catch { }
        }

        internal static void Flush()
        {
            if (Instance.stream_ == null)
            {
                return;
            }

            Instance.stream_.Flush();
        }
    }
}
