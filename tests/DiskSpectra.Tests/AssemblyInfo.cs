using Xunit;

// The licence in force is the process's own, so tests that put one in force run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
