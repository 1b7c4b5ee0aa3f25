using Xunit;

// The tests start the app on the Launcher's phone; the app and the Forms stand-in keep static state
// (Application.Current, Device hooks, App's services), so one test runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
