using System;
using System.Diagnostics;
using System.Threading;

namespace IMOview.Util {
    /// <summary>Runs actions so that an exception they throw is traced and ends neither the process nor the caller.</summary>
    public static class ThreadPooling
    {
        public static void QueueUserWorkItem(Action action)
        {
            ThreadPool.QueueUserWorkItem(state => ExecuteSynchronously(action));
        }

        public static void ExecuteSynchronously(Action action)
        {
            try {
                action();
            }
            catch(Exception exc) {
                Trace.WriteLine(exc);
            }
        }
    }
}
