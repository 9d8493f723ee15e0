// Stand-in for the TypeMe messaging server: starts StubServer with the command line and runs
// until Ctrl+C.
var server = await TypeMe.Stub.StubServer.StartAsync(args);
await server.WaitForShutdownAsync();
