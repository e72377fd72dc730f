/*
 * Checks that OrderedLock admits waiters in the order they called Enter: the main thread holds it
 * while five threads start one at a time, each seen waiting before the next starts, then releases
 * it and expects 1 to 5.
 */
using System.Collections.Generic;
using System.Threading;
using IMOview.Util;
using Xunit;

namespace IMOview.Tests {
    public class OrderedLockTests
    {
        [Fact]
        public void ThreadsGetTheLockInTheOrderTheyCalledEnterEvenAfterANestedLock()
        {
            var orderedLock = new OrderedLock();
            var order = new List<int>();
            var threads = new List<Thread>();
            orderedLock.Enter();
            // A second lock entered and left while the first is held; the order must survive it.
            var inner = new OrderedLock();
            inner.Enter();
            inner.Exit();
            for(int i = 1; i <= 5; i++) {
                int number = i;
                var thread = new Thread(() => { orderedLock.Enter(); order.Add(number); orderedLock.Exit(); }) { IsBackground = true };
                thread.Start();
                // Blocked in Enter, behind the one started before it.
                Assert.True(SpinWait.SpinUntil(() => (thread.ThreadState & ThreadState.WaitSleepJoin) != 0, 5000));
                threads.Add(thread);
            }
            orderedLock.Exit();
            threads.ForEach(thread => Assert.True(thread.Join(5000)));
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, order);
        }
    }
}
