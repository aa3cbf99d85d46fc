/*
 * Starts one real engine for the whole test collection and connects a desktop EngineClient to it;
 * every test class marked with the engine collection shares both. Test parallelization is turned
 * off for the assembly, so tests run one at a time against that shared state. Startup copies
 * appsettings.json into a fresh temp content root before building the app. Teardown disposes the
 * client before stopping the app, then deletes the folder.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using SysaTix.Desktop.Services;
using SysaTix.Service;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SysaTix.Service.Tests;

/// <summary>
/// The real engine on http://localhost:5100 (the address the desktop's EngineClient calls), with
/// its content root in a fresh folder, and the desktop's EngineClient connected to it.
/// </summary>
public sealed class EngineFixture : IAsyncLifetime
{
    public WebApplication App { get; private set; } = null!;
    public EngineClient Client { get; private set; } = null!;
    public string ContentRoot { get; } = Path.Combine(Path.GetTempPath(), "sysatix-engine-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Resolves services from the running engine's root provider and throws if T is not registered.
    /// </summary>
    public T Get<T>() where T : notnull => App.Services.GetRequiredService<T>();

    /// <summary>
    /// Public and static, so an engine can be started on any content root with extra args, not only
    /// the fixture's.
    /// </summary>
    public static async Task<WebApplication> StartEngineAsync(string contentRoot, params string[] args)
    {
        Directory.CreateDirectory(contentRoot);
        // The temp folder is the content root, so the test output's appsettings.json is copied in
        // first; overwrite lets a reused folder start again.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), Path.Combine(contentRoot, "appsettings.json"), overwrite: true);
        var app = await Program.BuildAsync(args, contentRoot);
        await app.StartAsync();
        return app;
    }

    public async Task InitializeAsync()
    {
        App = await StartEngineAsync(ContentRoot);
        Client = new EngineClient();
        // The hub connects only after StartAsync has returned, once the engine is running.
        await Client.ConnectHubAsync();
    }

    public async Task DisposeAsync()
    {
        await Client.DisposeAsync();
        await App.StopAsync();
        await App.DisposeAsync();
        // An IOException while removing the folder is ignored, so teardown still completes.
        try { Directory.Delete(ContentRoot, recursive: true); } catch (IOException) { }
    }
}

[CollectionDefinition(Name)]
public sealed class EngineCollection : ICollectionFixture<EngineFixture>
{
    public const string Name = "engine";
}
