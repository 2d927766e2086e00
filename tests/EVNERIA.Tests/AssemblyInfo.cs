using Xunit;

// The jobs keep their settings in the user's profile and share one clipboard: test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
