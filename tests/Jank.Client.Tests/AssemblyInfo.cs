using Xunit;

// The tests share the process's environment (server address, config folder) and the stand-in's state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
