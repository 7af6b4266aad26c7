using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Bellenor.Umbraco.Qencode.Core.Migrations;
using Bellenor.Umbraco.Qencode.Core.Services;

namespace Bellenor.Umbraco.Qencode.Core.Tests;

/// <summary>Boots the example site in-process, installing it on a database in a temporary folder.</summary>
public sealed class ExampleSiteStartTests : IDisposable
{
    private readonly string _dataFolder = Directory.CreateTempSubdirectory("qencode-site-").FullName;

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_dataFolder, recursive: true);
    }

    [Fact]
    public async Task Site_StartsWithThePackageRegisteredAndItsApiDocument()
    {
        await using var site = new WebApplicationFactory<Program>().WithWebHostBuilder(host => host
            .UseSetting("ConnectionStrings:umbracoDbDSN", $"Data Source={_dataFolder}/site.sqlite.db;Foreign Keys=True;Pooling=True")
            .UseSetting("Umbraco:CMS:Hosting:LocalTempStorageLocation", "EnvironmentTemp"));
        HttpClient client = site.CreateClient();
        Assert.True(File.Exists(Path.Combine(_dataFolder, "site.sqlite.db")));

        using (IServiceScope scope = site.Services.CreateScope())
        {
            Assert.NotNull(scope.ServiceProvider.GetRequiredService<IQencodeTranscodingService>());
            Assert.NotNull(scope.ServiceProvider.GetRequiredService<IQencodeLocalImportService>());
            Assert.NotNull(scope.ServiceProvider.GetRequiredService<IQencodeAccountApiClient>());
            Assert.NotNull(scope.ServiceProvider.GetRequiredService<IQencodeVideoMediaTypeReconciler>());
            Assert.Contains(site.Services.GetServices<IHostedService>(), s => s is QencodeLocalImportHostedService);
            Assert.Same(site.Services.GetRequiredService<IQencodeLocalImportQueue>(), site.Services.GetRequiredService<IQencodeLocalImportQueue>());
        }

        var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["event"] = "saved", ["task_token"] = "t" });
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.PostAsync("/api/qencode/callback/999999?secret=wrong", form)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("/api/qencode/callback/999999?secret=example-callback-secret", form)).StatusCode);

        using JsonDocument document = JsonDocument.Parse(await client.GetStringAsync("/umbraco/openapi/qencode.json"));
        Assert.Equal("Bellenor Qencode API", document.RootElement.GetProperty("info").GetProperty("title").GetString());
        var paths = document.RootElement.GetProperty("paths").EnumerateObject().Select(p => p.Name).ToList();
        Assert.Contains("/umbraco/management/api/v1/bellenor/qencode/templates", paths);
        Assert.Contains("/umbraco/management/api/v1/bellenor/qencode/process/{key}", paths);
        Assert.Contains("/umbraco/management/api/v1/bellenor/qencode/status/{key}", paths);
        Assert.Contains("/umbraco/management/api/v1/bellenor/qencode/media-types/video", paths);
    }
}
