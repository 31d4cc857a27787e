using Xunit;

// The geometry JSON flags and the host's application objects are static: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
