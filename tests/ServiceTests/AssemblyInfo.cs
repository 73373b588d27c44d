using Xunit;

// The log, FileTypesLocator and the current directory are process-wide; the tests set them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
