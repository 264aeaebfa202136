/*
 * Runs WaitForInstallerServiceToBeFree against a mutex of the same name owned by a second thread,
 * checking both the timeout result and the result once the owner lets go. The two events order the
 * threads so each wait starts in a known state.
 */
using System;
using System.Diagnostics;
using System.Threading;
using VmSetupWizardUtil;
using Xunit;

namespace Tests
{
    public class GeneralUtilProviderTests
    {
        /// <summary>
        /// While another thread holds the installer's mutex the wait gives up after the time given; once that
        /// thread releases it, the wait returns as free.
        /// </summary>
        [Fact]
        public void WaitForInstallerServiceToBeFree_WaitsWhileHeldAndReturnsOnceReleased()
        {
            // evtHeld tells the test that the holder owns the mutex; evtRelease tells the holder
            // it may release it.
            using (ManualResetEvent evtHeld = new ManualResetEvent(false))
            using (ManualResetEvent evtRelease = new ManualResetEvent(false))
            {
                Thread holder = new Thread(() =>
                {
                    // Passing true makes the holder own the new mutex at once, so no wait can
                    // acquire it yet.
                    using (Mutex objMutex = new Mutex(true, "Global\\_MSIExecute"))
                    {
                        evtHeld.Set();
                        evtRelease.WaitOne();
                        // Holding on for 500 ms after the signal makes the second wait block for
                        // at least 250 ms.
                        Thread.Sleep(500);
                        objMutex.ReleaseMutex();
                    }
                });
                holder.Start();
                // Waiting here makes sure the mutex exists and is owned, or TryOpenExisting could
                // fail and the method answer true at once.
                evtHeld.WaitOne();

                Stopwatch watch = Stopwatch.StartNew();
                Assert.False(GeneralUtilProvider.WaitForInstallerServiceToBeFree(TimeSpan.FromMilliseconds(300)));
                // The bound sits 50 ms under the 300 ms timeout.
                Assert.True(watch.ElapsedMilliseconds >= 250);

                evtRelease.Set();
                watch.Restart();
                Assert.True(GeneralUtilProvider.WaitForInstallerServiceToBeFree(TimeSpan.FromSeconds(30)));
                Assert.True(watch.ElapsedMilliseconds >= 250 && watch.ElapsedMilliseconds < 30000);
                // Joining lets the holder dispose its mutex before the events are disposed.
                holder.Join();
            }
        }
    }
}
