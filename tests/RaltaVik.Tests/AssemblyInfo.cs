using Xunit;

// The tests share ApiSettings, the handheld's port 5000 and the cloud stand-in: run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
