using System;

namespace IMOview.Util {
    public static class Statics
    {
        /// <summary>Disposes each one that is not null; no exception gets out.</summary>
        public static void SafelyDispose(params IDisposable[] disposables)
        {
            foreach(IDisposable disposable in disposables)
                if(disposable != null) SafelyCall(disposable.Dispose);
        }

        public static void SafelyCall(Action action)
        {
            ThreadPooling.ExecuteSynchronously(action);
        }
    }
}
