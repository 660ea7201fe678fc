// The plug-in keeps static state (like Unity's editor domain), so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
