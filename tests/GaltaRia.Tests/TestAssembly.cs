// The stand-in's command line, active document and settings are process-wide, as in Rhino: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
