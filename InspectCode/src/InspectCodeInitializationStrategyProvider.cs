using JetBrains.Application.Components;
using JetBrains.Application.Environment;
using JetBrains.Application.Environment.Components;
using JetBrains.DataFlow;
using JetBrains.Threading;

namespace JetBrains.CommandLine.InspectCode
{
  /// <remarks>
  /// Uses a delayed initialisation strategy, so that the command line can start immediately and
  /// platform initialisation is completed only when it is waited for.
  /// </remarks>
  [EnvironmentComponent]
  internal class InspectCodeInitializationStrategyProvider : InitializationStrategyProvider
  {
    private readonly IThreading myThreading;

    public InspectCodeInitializationStrategyProvider(IThreading threading)
    {
      myThreading = threading;
    }

    public override IInitializationStrategy InitializationStrategy(Lifetime lifetime)
    {
      // Completion happens later; Main waits on this strategy and pumps messages until its
      // callback runs.
      return new DelayedInitializationStrategy(lifetime, myThreading.ReentrancyGuard);
    }
  }
}
