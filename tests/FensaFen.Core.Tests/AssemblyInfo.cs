// The tests share process-wide Core state (trace publisher, interceptor manager): run them one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
