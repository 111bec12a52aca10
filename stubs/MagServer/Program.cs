// STAND-IN for the Elvilin service's server (accounts, wallet, tracker, publishing, browser-proxy
// billing, chat), which can't be had here. In-memory state; run it on loopback:
//   dotnet run --project stubs/MagServer -- --urls http://127.0.0.1:8003
MagServer.MagServerHost.Create(args).Run();
