using Microsoft.Extensions.Options;
using Umbraco.Cms.Api.Common.OpenApi;
using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi;
using Bellenor.Umbraco.Qencode.Core;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Bellenor.Umbraco.Qencode.Core.Composers;

public class QencodeApiComposer : IComposer
{
    public void Compose(IUmbracoBuilder builder)
    {
        // Registers the schema id handler so Qencode model types get their own OpenAPI schema ids.
        builder.Services.AddSingleton<ISchemaIdHandler, QencodeSchemaIdHandler>();
        builder.Services.AddTransient<IConfigureOptions<SwaggerGenOptions>, QencodeSwaggerGenOptions>();
    }
}

public class QencodeSchemaIdHandler : SchemaIdHandler
{
    /// <summary>
    /// Only types whose namespace starts with "Bellenor.Umbraco.Qencode" are handled, by ordinal
    /// comparison; a null namespace is never handled.
    /// </summary>
    public override bool CanHandle(Type type)
    {
        return type.Namespace?.StartsWith("Bellenor.Umbraco.Qencode", StringComparison.Ordinal) ?? false;
    }
}

public class QencodeSwaggerGenOptions : IConfigureOptions<SwaggerGenOptions>
{
    public void Configure(SwaggerGenOptions options)
    {
        // The document name must match QencodeApiConstants.ApiName, which the controller also uses
        // in [MapToApi] and its route.
        options.SwaggerDoc(
            QencodeApiConstants.ApiName,
            new OpenApiInfo
            {
                Title = QencodeApiConstants.ApiTitle,
                Version = "1.0",
            });
    }
}
