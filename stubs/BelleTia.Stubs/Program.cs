// Stand-in for the BelleTia server (sharing, feedback, usage) and for the Cloudflare D1/R2 calls
// CommunityJob makes: a small local replacement, not the real service. Everything it is told is
// kept in one SQLite file (--db, default belletia-stub.db).
//   dotnet run --project stubs/BelleTia.Stubs -- --urls http://127.0.0.1:5080
using BelleTia.Stubs;

Stub.Build(args).Run();
