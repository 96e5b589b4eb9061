// The program's files (AppPaths, the registry, the images folder) are shared by every test.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
