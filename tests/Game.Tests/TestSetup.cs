using Xunit;

// The engine stand-in keeps one world per process, as the engine does: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
