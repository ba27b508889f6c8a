using Xunit;

// The node classes keep static state, so test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
