using Xunit;

// The program keeps its session, jobs and settings in static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
