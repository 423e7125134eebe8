using Haruspis.Services;
using Haruspis.ViewModels;
using SupabaseStandIn;

namespace Haruspis.Tests;

/// <summary>
/// Starts the Supabase stand-in on a free loopback port for each test, and signs stand-in users in
/// through the app's SupabaseService.
/// </summary>
public abstract class StandInTestBase : IAsyncLifetime
{
    protected static readonly Guid Hw2 = Guid.Parse("6f1c2a52-1d0b-4c1e-9a57-3d3f1f1a0002");

    protected readonly HttpClient _browser = new();
    protected StandInServer _server = null!;

    public async Task InitializeAsync() => _server = await StandInServer.StartAsync();

    public async Task DisposeAsync()
    {
        _browser.Dispose();
        await _server.DisposeAsync();
    }

    protected SupabaseOptions Options() => new()
    {
        Url = _server.BaseUrl,
        AnonKey = _server.AnonKey,
        GameIds = { ["hw1"] = "6f1c2a52-1d0b-4c1e-9a57-3d3f1f1a0001", ["hw2"] = Hw2.ToString() },
        PlatformIds = { ["steam"] = "9b0e7c1d-2f4a-4b8e-8c61-5a2d7e3b0001", ["msstore"] = "9b0e7c1d-2f4a-4b8e-8c61-5a2d7e3b0002" }
    };

    /// <summary>
    /// The browser that follows the stand-in's consent redirect back to the app's loopback listener.
    /// </summary>
    protected SupabaseService NewService(MemoryStorage? storage = null) =>
        new(Options(), storage ?? new MemoryStorage(), async uri => (await _browser.GetAsync(uri)).EnsureSuccessStatusCode());

    protected async Task<SupabaseService> SignedInAsync(string userKey, MemoryStorage? storage = null)
    {
        _server.SignInAs(userKey);
        var service = NewService(storage);
        await service.SignInWithDiscordAsync();
        await service.InitializeAsync();
        return service;
    }

    protected WorkshopCoordinator NewCoordinator(ISupabaseService service, WorkshopViewModel? viewModel = null) =>
        new(service, Options(), new SupabaseMappingService(Options()), viewModel ?? new WorkshopViewModel(), m => m.Flags.Contains("Base"));

    /// <summary>Keeps the tokens in memory, since PasswordVault is Windows-only.</summary>
    protected sealed class MemoryStorage() : SecureStorageService("Haruspis.Tests")
    {
        public Dictionary<string, string> Values { get; } = new();
        public override void Save(string key, string value) => Values[key] = value;
        public override string? Get(string key) => Values.GetValueOrDefault(key);
        public override void Delete(string key) => Values.Remove(key);
    }
}
