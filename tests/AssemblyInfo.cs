// The DHCP tests bind fixed UDP ports (67 and 68), so test classes must not run at the same time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
