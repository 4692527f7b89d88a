/*
 * Supplies the environment's initialization strategy: each call builds a new
 * DelayedInitializationStrategy bound to the given lifetime and to the reentrancy guard of the
 * injected threading component.
 */
using JetBrains.Application.Components;
using JetBrains.Application.Environment;
using JetBrains.Application.Environment.Components;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;

namespace JetBrains.CommandLine.InspectCode.Environment
{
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
      return new DelayedInitializationStrategy(lifetime, myThreading.ReentrancyGuard);
    }
  }
}
