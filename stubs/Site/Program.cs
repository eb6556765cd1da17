// A stand-in for the maker's site, for local runs: the routes of SiteStub.
//   dotnet run --project stubs/Site -- --urls http://127.0.0.1:8081 --version 1.2.0 --installer path/to/setup.exe
// Options: --critical true marks the update critical; --data FOLDER keeps reviews and counts there.
using ObreZa.Stubs;

SiteStub.Build(args).Run();
