// The program keeps static state (singletons, settings, the DMS data root): tests run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
