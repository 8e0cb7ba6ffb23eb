/*
 * Hosts the example program in memory on a SQLite file of its own, which is either passed in or
 * given a new temporary path, and deletes that file on dispose. Its helpers run code against the
 * host's services in a scope, or send GET and form POST requests, each on a fresh client. AppTest
 * gives each test one such host and disposes it with the test.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Nop.Web.Framework.Infrastructure.Extensions;

namespace Tests;

/// <summary>The example program on a fresh temporary database.</summary>
public class ExampleApp(string databasePath = null) : WebApplicationFactory<Program>
{
    public const int CustomerId = 2;

    /// <summary>
    /// A passed path is reused as is, which lets a test start a host on a copied database;
    /// otherwise the GUID keeps every instance's file apart.
    /// </summary>
    public string DatabasePath { get; } = databasePath ?? Path.Combine(Path.GetTempPath(), $"shipping-rules-{Guid.NewGuid():N}.db");

    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.UseSetting("ConnectionStrings:Default", $"Data Source={DatabasePath}");

    /// <summary>Runs code against the host's services, in a scope of its own.</summary>
    public async Task<T> RunAsync<T>(Func<IServiceProvider, Task<T>> task)
    {
        T result = default;
        // The callback's value is kept through the closure and read only after the scoped run has
        // been awaited.
        await Services.RunInScopeAsync(async services => result = await task(services));
        return result;
    }

    /// <summary>
    /// Reuses the generic path by returning a throwaway 0.
    /// </summary>
    public Task RunAsync(Func<IServiceProvider, Task> task) => RunAsync(async services => { await task(services); return 0; });

    public async Task<JsonElement> GetJsonAsync(string url) => await CreateClient().GetFromJsonAsync<JsonElement>(url);

    public async Task<HttpResponseMessage> PostAsync(string url, params (string Name, object Value)[] fields)
    {
        // Invariant formatting keeps a value such as 1.5 as "1.5" whatever the thread culture.
        var form = new FormUrlEncodedContent(fields.Select(f => KeyValuePair.Create(f.Name, Convert.ToString(f.Value, System.Globalization.CultureInfo.InvariantCulture))));
        var response = await CreateClient().PostAsync(url, form);
        // Any non-success status throws here, so callers see failures at once.
        response.EnsureSuccessStatusCode();
        return response;
    }

    public async Task<JsonElement> PostJsonAsync(string url, params (string Name, object Value)[] fields) =>
        await (await PostAsync(url, fields)).Content.ReadFromJsonAsync<JsonElement>();

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Pooled SQLite connections can keep the file open, so they are released after the host
        // stops and before the delete.
        SqliteConnection.ClearAllPools();
        File.Delete(DatabasePath);
    }
}

/// <summary>A test on a fresh example program of its own.</summary>
public abstract class AppTest : IDisposable
{
    protected ExampleApp App { get; } = new();

    public void Dispose() => App.Dispose();
}
