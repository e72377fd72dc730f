using System;

namespace IMOview.Util {
    /// <summary>Represents the data for a single logging event.</summary>
    public class LogItem
    {
        public object Source { get; set; }
        public string SourcePath { get; set; }
        public DateTime Timestamp { get; set; }
        public bool Fine { get; set; }
        public bool Error { get; set; }
        public Exception Exception { get; set; }
        public string Category { get; set; }
        public string Message { get; set; }

        /// <summary>Prepends 'name' to the Path property.</summary>
        /// <param name="name">The name of the module that contains the 'Source'.</param>
        /// <remarks>For example, in a LogItem with a 'SourcePath' of 'mod.cls' and 'name' of 'net',
        /// the value of 'SourcePath' will be 'net.mod.cls'.</remarks>
        public void AddParent(string name)
        {
            // An empty or null path becomes just 'name', so no leading dot appears.
            if(string.IsNullOrEmpty(SourcePath)) {
                SourcePath = name;
                return;
            }
            SourcePath = string.Format("{0}.{1}", name, SourcePath);
        }

        /// <summary>Gets the string of output formatted for a human.</summary>
        public override string ToString() {
            // Path is left-aligned in 35 columns to keep messages lined up, e.g. "12:04:09.250
            // Stream.Serial ...".
            return string.Format("{0:HH:mm:ss.fff} {1,-35} \"{2}\" {3}",
                                    Timestamp, SourcePath, Category, Message);
        }
    }
}
