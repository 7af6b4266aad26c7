using System.Text.Json.Serialization.Metadata;
using Umbraco.Cms.Api.Common.OpenApi;
using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.DependencyInjection;
using Bellenor.Umbraco.Qencode.Core;

namespace Bellenor.Umbraco.Qencode.Core.Composers;

public class QencodeApiComposer : IComposer
{
    public void Compose(IUmbracoBuilder builder)
    {
        // The document name must match QencodeApiConstants.ApiName, which the controller also uses
        // in [MapToApi] and its route. Qencode model types get their own OpenAPI schema ids.
        builder.AddBackOfficeOpenApiDocument(QencodeApiConstants.ApiName, document => document
            .WithTitle(QencodeApiConstants.ApiTitle)
            .ConfigureOpenApiOptions(options =>
            {
                // Types of other namespaces keep the id Umbraco's default gives them.
                Func<JsonTypeInfo, string?> fallback = options.CreateSchemaReferenceId;
                options.CreateSchemaReferenceId = typeInfo => QencodeSchemaIdHandler.CanHandle(typeInfo.Type)
                    ? UmbracoSchemaIdGenerator.Generate(typeInfo.Type)
                    : fallback(typeInfo);
                options.AddDocumentTransformer((openApiDocument, _, _) =>
                {
                    openApiDocument.Info.Version = "1.0";
                    return Task.CompletedTask;
                });
            }));
    }
}

public static class QencodeSchemaIdHandler
{
    /// <summary>
    /// Only types whose namespace starts with "Bellenor.Umbraco.Qencode" are handled, by ordinal
    /// comparison; a null namespace is never handled.
    /// </summary>
    public static bool CanHandle(Type type)
    {
        return type.Namespace?.StartsWith("Bellenor.Umbraco.Qencode", StringComparison.Ordinal) ?? false;
    }
}
