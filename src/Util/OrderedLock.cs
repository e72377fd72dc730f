using System;
using System.Threading;

namespace IMOview.Util {
    /// <summary>Provides mutual exclusion locking such that threads acquire a lock in the order that they made the request.</summary>
    public class OrderedLock {
        /// <summary>
        /// Guards only the hand-off of nextSignal; waiting happens on the predecessor's Signal so
        /// this lock is never held while blocked.
        /// </summary>
        private object locker = new object();
        private Signal nextSignal;

        /// <summary>This lock's Signal for each thread that entered it, so nested locks keep their own.</summary>
        private ThreadLocal<Signal> currentSignal = new ThreadLocal<Signal>();

        public void Enter() {
            Signal mySignal = new Signal();
            Signal waitSignal = null;

            // Swapping in our own Signal under the lock chains callers into a queue, so each waits
            // only on whoever entered just before it.
            lock(locker)  {
                if(nextSignal != null)
                    waitSignal = nextSignal;
                nextSignal = mySignal;
            }

            // wait for the signal
            try {
                // A null waitSignal means no earlier caller, so the first Enter returns at once.
                if(waitSignal != null && !waitSignal.IsSet) {
                    lock(waitSignal) {
                        // Loop rather than a single Wait so a pulse that arrives before Wait
                        // starts is not lost; IsSet is checked under the same lock Exit sets it
                        // under.
                        while(!waitSignal.IsSet)
                            Monitor.Wait(waitSignal);
                    }
                }
            }
            finally {  // in case Monitor.Wait() throws while it's waiting
                currentSignal.Value = mySignal; // you can only execute Exit() from the thread that called Enter()
            }
        }

        public void Exit() {
            // Exit on a thread that never called Enter finds null and does nothing.
            Signal mySignal = currentSignal.Value;
            if(mySignal == null)
                return;

            lock(mySignal) {
                mySignal.IsSet = true;
                Monitor.Pulse(mySignal);
            }
        }

        class Signal {
            public bool IsSet;
        }
    }
}
