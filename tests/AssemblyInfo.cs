using Xunit;

// Every TcpSocketServer on a machine shares one RSA key container, and stopping a server deletes it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
