/*
 * Registers the Qencode services with Umbraco's container: settings bound from the
 * "Bellenor:Qencode" section, typed HTTP clients, the transcoding and import services, a singleton
 * import queue drained by a hosted service and a recurring sweep job, and two handlers that run on
 * application start. It also places the package's media URL provider and picker value converter
 * first in Umbraco's collections.
 */
using Microsoft.Extensions.Options;
using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.DependencyInjection;
using Umbraco.Cms.Core.Notifications;
using Umbraco.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Bellenor.Umbraco.Qencode.Core.Configuration;
using Bellenor.Umbraco.Qencode.Core.Diagnostics;
using Bellenor.Umbraco.Qencode.Core.Migrations;
using Bellenor.Umbraco.Qencode.Core.Providers;
using Bellenor.Umbraco.Qencode.Core.Services;
using Bellenor.Umbraco.Qencode.Core.ValueConverters;

namespace Bellenor.Umbraco.Qencode.Core.Composers;

public class QencodeComposer : IComposer
{
    public void Compose(IUmbracoBuilder builder)
    {
        // Binding through the options system lets consumers take IOptions<QencodeSettings>, as the
        // download client setup below does.
        builder.Services
            .AddOptions<QencodeSettings>()
            .Bind(builder.Config.GetSection("Bellenor:Qencode"));

        // Typed clients: IHttpClientFactory supplies each implementation with its own HttpClient
        // when the interface is resolved.
        builder.Services.AddHttpClient<IQencodeApiClient, QencodeApiClient>();
        builder.Services.AddHttpClient<IQencodeAuthApiClient, QencodeAuthApiClient>();
        builder.Services.AddHttpClient<IQencodeAccountApiClient, QencodeAccountApiClient>();
        builder.Services.AddSingleton<IQencodeQueryBuilder, QencodeQueryBuilder>();
        builder.Services.AddScoped<IQencodeTranscodingService, QencodeTranscodingService>();
        // Singleton on purpose: the queue carries media keys across scopes; the hosted
        // service resolves scoped deps per key.
        builder.Services.AddSingleton<IQencodeLocalImportQueue, QencodeLocalImportQueue>();
        builder.Services.AddScoped<IQencodeLocalImportService, QencodeLocalImportService>();
        builder.Services.AddHostedService<QencodeLocalImportHostedService>();
        builder.Services.AddRecurringBackgroundJob<QencodeLocalImportSweepJob>();
        // Named rendition HttpClient with a per-client timeout: a fat render can
        // be multi-GB and HttpClient's 100s default would spuriously abort it.
        builder.Services.AddHttpClient(QencodeLocalImportService.DownloadHttpClientName, (services, client) =>
        {
            var downloadSettings = services.GetRequiredService<IOptions<QencodeSettings>>().Value;
            // A configured value of 30 gives a 30-minute timeout; 0 or a negative value gives 10.
            var minutes = downloadSettings.LocalDownloadTimeoutMinutes > 0 ? downloadSettings.LocalDownloadTimeoutMinutes : 10;
            client.Timeout = TimeSpan.FromMinutes(minutes);
        });
        builder.Services.AddScoped<IQencodeVideoMediaTypeReconciler, QencodeVideoMediaTypeReconciler>();

        builder.AddNotificationAsyncHandler<UmbracoApplicationStartedNotification, QencodeMigrationHandler>();
        builder.AddNotificationAsyncHandler<UmbracoApplicationStartedNotification, QencodeBackofficeAssetsGuard>();

        // Inserting at index 0 puts this provider ahead of the others, so it is asked for a media
        // URL first.
        builder.MediaUrlProviders().Insert<QencodeMediaUrlProvider>(0);
        // Index 0 likewise puts this converter ahead of the built-in converters in the collection.
        builder.PropertyValueConverters().Insert<QencodeVideoPickerValueConverter>(0);
    }
}
