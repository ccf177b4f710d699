using Xunit;

// CommProtocolModule keeps its state in static fields, and the stand-ins share the working directory: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
