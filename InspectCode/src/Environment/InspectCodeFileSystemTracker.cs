/*
 * Sets up a file system tracker as an environment component that passes its constructor arguments
 * unchanged to the base tracker and turns off asynchronous commit.
 */
using JetBrains.Application.Environment;
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.SynchronizationPoint;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.Lifetimes;
using JetBrains.Util;
using JetBrains.Annotations;

namespace JetBrains.CommandLine.InspectCode.Environment
{
    [EnvironmentComponent]
    public class InspectCodeFileSystemTracker : FileSystemTrackerImpl
    {
        public InspectCodeFileSystemTracker(Lifetime lifetime, [CanBeNull] SynchronizationPoints synchronizationPoints = null, [CanBeNull] IThreading threading = null) : base(lifetime, synchronizationPoints, threading)
        {
        }

        /// <summary>
        /// The getter returns a constant, so asynchronous commit stays disallowed for every
        /// instance.
        /// </summary>
        public override bool AsyncCommitAllowed { get => false; }
    }
}
