using Xunit;

// The tests share the core's fixed ports (12212, 12213) and its settings folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
