// The tests share process-wide state (licence state, default EntityManager, metadata store): run them one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
