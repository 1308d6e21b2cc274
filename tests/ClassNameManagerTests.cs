/*
 * Checks which path of Dispose(bool) each Recorder takes by counting calls: an explicit Dispose
 * raises the instance's Disposing, and a finalizer run raises a static counter. The static
 * counters are shared by both tests and every abandoned instance, so they only grow.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using ChangeClassName;
using Xunit;

public class ClassNameManagerTests
{
    class Recorder : ClassNameManager
    {
        public static int Finalized, FinalizedAfterDispose;
        public int Disposing;

        protected override void Dispose(bool disposing)
        {
            if (disposing) Disposing++;
            else Interlocked.Increment(ref Disposing > 0 ? ref FinalizedAfterDispose : ref Finalized);
            base.Dispose(disposing);
        }
    }

    // Mono scans stacks conservatively, so one object may survive a collection; many will not.
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Abandon(bool dispose)
    {
        for (int i = 0; i < 100; i++)
        {
            Recorder r = new Recorder();
            if (dispose) r.Dispose();
        }
        GC.Collect();
        GC.WaitForPendingFinalizers();
    }

    [Fact]
    public void Dispose_takes_the_disposing_path_once_and_is_never_finalized()
    {
        Recorder r = new Recorder();
        r.Dispose();
        Assert.Equal(1, r.Disposing);
        Abandon(true);
        Abandon(false);
        Assert.Equal(0, Recorder.FinalizedAfterDispose);
    }

    [Fact]
    public void An_undisposed_manager_is_finalized_through_Dispose_false()
    {
        // Keeps abandoning batches, up to 50 rounds, until at least one finalizer has run.
        for (int round = 0; round < 50 && Recorder.Finalized == 0; round++) Abandon(false);
        Assert.True(Recorder.Finalized > 0);
    }
}
