// The parts share process-wide state (the workspace data root, settings files, WinForms threads),
// so test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
