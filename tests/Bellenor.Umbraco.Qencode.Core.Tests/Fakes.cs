/*
 * Shared test doubles: options with an API key and callback base URL preset, null loggers, IMedia
 * and IPublishedContent substitutes whose property reads go to a dictionary the caller owns, and
 * an HTTP handler that records requests. Because the fakes keep a reference to the dictionary, a
 * test can change it after building a fake and later reads see the change. SetValue on a media
 * fake writes back into the same dictionary, so tests can read what the code under test stored.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Umbraco.Cms.Core.Models;
using Umbraco.Cms.Core.Models.PublishedContent;
using Umbraco.Cms.Web.Common.DependencyInjection;
using Bellenor.Umbraco.Qencode.Core.Configuration;

// The example site and the published-content fakes share Umbraco's static service provider.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bellenor.Umbraco.Qencode.Core.Tests;

/// <summary>Fakes of Umbraco's interfaces, backed by plain dictionaries.</summary>
internal static class Fakes
{
    /// <summary>
    /// Holds a no-op IPublishedValueFallback for the Value extensions; Published installs this
    /// provider on every call.
    /// </summary>
    private static readonly IServiceProvider FallbackServices = new ServiceCollection()
        .AddSingleton<IPublishedValueFallback, NoopPublishedValueFallback>()
        .BuildServiceProvider();

    public static IOptions<QencodeSettings> Settings(Action<QencodeSettings>? configure = null)
    {
        // Each test starts from a set API key and callback base URL, and the delegate runs
        // afterwards, so it can override either.
        var settings = new QencodeSettings { ApiKey = "key-123456789", CallbackBaseUrl = "https://site.test" };
        configure?.Invoke(settings);
        return Options.Create(settings);
    }

    public static NullLogger<T> Log<T>() => NullLogger<T>.Instance;

    /// <summary>An IMedia whose property values live in <paramref name="values"/>.</summary>
    public static IMedia Media(Dictionary<string, object?> values, int id = 42, Guid? key = null, string name = "Clip")
    {
        var media = Substitute.For<IMedia>();
        media.Id.Returns(id);
        media.Key.Returns(key ?? Guid.NewGuid());
        media.Name.Returns(name);
        // A read returns the stored value's ToString, so a stored 75 reads as "75", and a missing
        // key or null value reads as null.
        media.GetValue<string>(default!).ReturnsForAnyArgs(ci => values.GetValueOrDefault(ci.ArgAt<string>(0))?.ToString());
        // Setting null stores a null entry rather than removing the key, which the import tests
        // assert on.
        media.WhenForAnyArgs(m => m.SetValue(default!, default)).Do(ci => values[ci.ArgAt<string>(0)] = ci.ArgAt<object?>(1));
        return media;
    }

    /// <summary>Published content of <paramref name="contentTypeAlias"/> holding <paramref name="values"/>.</summary>
    public static IPublishedContent Published(Dictionary<string, object?> values, string contentTypeAlias = "umbracoMediaVideo")
    {
        // Umbraco's IPublishedContent.Value extensions resolve their fallback service statically,
        // and a booted example site replaces it.
        StaticServiceProvider.Instance = FallbackServices;
        var content = Substitute.For<IPublishedContent>();
        content.ContentType.Alias.Returns(contentTypeAlias);
        content.GetProperty(default!).ReturnsForAnyArgs(ci =>
        {
            // A missing alias yields no property at all, while a stored null yields a property
            // whose HasValue is false.
            if (!values.TryGetValue(ci.ArgAt<string>(0), out object? value))
            {
                return null;
            }

            var property = Substitute.For<IPublishedProperty>();
            property.HasValue(default, default).ReturnsForAnyArgs(value is not null);
            property.GetValue(default, default).ReturnsForAnyArgs(value);
            return property;
        });
        return content;
    }
}

/// <summary>Answers HTTP requests with a function and keeps what was sent.</summary>
internal sealed class RecordingHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    /// <summary>
    /// Every request is kept with its body read into a string, which is empty when the request has
    /// no content.
    /// </summary>
    public List<(HttpRequestMessage Request, string Body)> Sent { get; } = new();

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Sent.Add((request, request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken)));
        // An exception thrown by the answer function reaches the HttpClient caller unchanged,
        // which lets tests simulate timeouts.
        return answer(request);
    }
}
