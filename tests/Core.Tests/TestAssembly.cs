using Xunit;

// The program's services live in Splat's one global locator, which the queue tests replace the way
// Program does; tests that read it must not run while that happens.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
