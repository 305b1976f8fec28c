// Stand-in for the Belvinex server, for local runs and tests: the helper API on this machine.
//   dotnet run --project stubs/BelvinexServer -- --urls http://127.0.0.1:5180
BelvinexServer.StubServer.Build(args).Run();
