using Xunit;

// The tests share the static state in Global and the settings classes.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
