using System;

namespace IMOview.Util {
    /// <summary>Makes LogItems of one source and hands them to the listeners of 'Logging'.</summary>
    public class Logger
    {
        public object Source { get; set; }

        public event LogHandler Logging;

        public void Log(string category)
        {
            Log(category, null);
        }

        public void Log(string category, string message)
        {
            Log(category, message, false);
        }

        public void LogFine(string category, string message)
        {
            Log(category, message, true);
        }

        void Log(string category, string message, bool fine)
        {
            Log(new LogItem { Source = Source, Timestamp = DateTime.Now, Category = category, Message = message, Fine = fine });
        }

        /// <summary>Hands on an item as it is, e.g. one of a part whose path was given a parent.</summary>
        public void Log(LogItem logItem)
        {
            LogHandler logging = Logging;
            if(logging != null) logging(logItem);
        }
    }
}
