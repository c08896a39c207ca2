using Xunit;

// The tests share one MonoComm adapter and one X display: run them one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
