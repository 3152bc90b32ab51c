// Stand-in for the BelleTia server: builds the local replacement and maps every route the app's
// clients call. Not the real service.
namespace BelleTia.Stubs;

public static class Stub
{
    /// <summary>The stand-in, ready to run: <c>--db</c> names its SQLite file and
    /// <c>--requireEnrollment true</c> makes sharing invite-only.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var store = new StubStore(builder.Configuration["db"] ?? "belletia-stub.db");
        var app = builder.Build();
        app.Lifetime.ApplicationStopped.Register(store.Dispose);
        SharingRoutes.Map(app, store, builder.Configuration["requireEnrollment"] == "true");
        BoardRoutes.Map(app, store);
        CloudflareRoutes.Map(app, store);
        return app;
    }

    internal static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    internal static IResult Error(int status, string code, string message) =>
        Results.Json(new { error = code, message }, statusCode: status);
}
