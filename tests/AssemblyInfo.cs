// Tests point APPDATA, LOCALAPPDATA and HOME at their own temp folders, which are process-wide: run them one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
