// The plug-in reads the host's container and the certificate check from static state.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
