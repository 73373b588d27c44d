using Xunit;

// The log, FileTypesLocator and DalFactory hold static state that the tests set one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
