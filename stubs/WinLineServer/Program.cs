// Starts the stand-in for WinLine's web service: dotnet run --project stubs/WinLineServer -- --urls http://127.0.0.1:5080
WinLineServer.WinLineServerApp.Create(args).Run();
