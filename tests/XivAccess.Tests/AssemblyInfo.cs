using Xunit;

// The plugin keeps process-wide switches (the journal's developer mode, the stand-in desktop's
// foreground), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
