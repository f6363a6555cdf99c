// Stand-in for PostSharp (PostSharp.Aspects.Internals): interception optimisation hints.
namespace PostSharp.Aspects.Internals {
  using System;

  [Flags]
  public enum LocationInterceptionAdviceOptimizations {
    None = 0,
    AssumeSameLocationForAllInstances = 1,
    AssumeSimpleSetter = 2,
    NoHit = 4,
    RequireGetterLocationName = 8,
    IgnoreBindingCaching = 16
  }

  [AttributeUsage(AttributeTargets.Method)]
  public sealed class LocationInterceptionAdviceOptimizationAttribute : Attribute {
    public LocationInterceptionAdviceOptimizationAttribute(LocationInterceptionAdviceOptimizations optimizations) {
      Optimizations = optimizations;
    }
    public LocationInterceptionAdviceOptimizations Optimizations { get; private set; }
  }
}
