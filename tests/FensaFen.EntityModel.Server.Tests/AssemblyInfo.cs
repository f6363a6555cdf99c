using Xunit;

// One entity server per test process (EntityServiceController is static) and one licence state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
