/*
 * Runs the three HTTP clients against a RecordingHandler that answers each request through a
 * delegate and records every request it sends, with its body. The transcoding client posts form
 * bodies to v1 endpoints, and the auth client posts the API key as JSON to get a bearer token. The
 * account client asks IQencodeAuthApiClient for that token before it calls the templates
 * endpoints. Each client turns a Qencode error code, a failing HTTP status, an unparseable body or
 * a thrown transport exception into null or false instead of an exception.
 */
using System.Net;
using System.Text.Json.Nodes;
using Bellenor.Umbraco.Qencode.Core.Services;

namespace Bellenor.Umbraco.Qencode.Core.Tests;

public class QencodeApiClientTests
{
    /// <summary>
    /// The base URL ends in a slash; the asserted request URIs show that paths such as
    /// v1/access_token are appended beneath it.
    /// </summary>
    private static QencodeApiClient Transcoding(RecordingHandler handler)
        => new(new HttpClient(handler), Fakes.Settings(s => s.BaseUrl = "https://api.test/"), Fakes.Log<QencodeApiClient>());

    /// <summary>
    /// The bearer token comes from a substituted auth client, and passing null for token simulates
    /// failed authentication.
    /// </summary>
    private static QencodeAccountApiClient Account(RecordingHandler handler, string? token = "bearer-1")
    {
        var auth = Substitute.For<IQencodeAuthApiClient>();
        auth.GetAccessTokenAsync(default).ReturnsForAnyArgs(token);
        return new(new HttpClient(handler), auth, Fakes.Settings(s => s.AccountApiBaseUrl = "https://account.test"), Fakes.Log<QencodeAccountApiClient>());
    }

    [Fact]
    public async Task TranscodingClient_PostsFormsAndReadsReplies()
    {
        // One handler serves all four calls by routing on the request path; any other path, which
        // is the status call, gets a status reply keyed by task token.
        var handler = new RecordingHandler(request => request.RequestUri!.AbsolutePath switch
        {
            "/v1/access_token" => RecordingHandler.Json("""{"error":0,"token":"tok","expire":"2030-01-01"}"""),
            "/v1/create_task" => RecordingHandler.Json("""{"error":0,"task_token":"task-1","upload_url":"u"}"""),
            "/v1/start_encode2" => RecordingHandler.Json("""{"error":0,"status_url":"s"}"""),
            _ => RecordingHandler.Json("""{"error":0,"statuses":{"task-1":{"status":"encoding","percent":40.5,"videos":[]}}}"""),
        });
        var client = Transcoding(handler);

        // The calls follow the order a real encode needs: get a token, create a task with it,
        // start the encode, then poll the status.
        Assert.Equal("tok", await client.GetAccessTokenAsync());
        Assert.Equal("task-1", (await client.CreateTaskAsync("tok"))!.TaskToken);
        Assert.True(await client.StartEncodeAsync("task-1", new JsonObject { ["source"] = "https://site/a.mp4" }));
        Assert.Equal(40.5, (await client.GetStatusAsync("task-1"))!.Percent);

        Assert.Equal("https://api.test/v1/access_token", handler.Sent[0].Request.RequestUri!.ToString());
        // Request bodies are URL-encoded form fields; the API key value comes from the test
        // settings.
        Assert.Equal("api_key=key-123456789", handler.Sent[0].Body);
        Assert.Equal("token=tok", handler.Sent[1].Body);
        // The start call wraps the caller's query object under a "query" key and sends it as JSON
        // inside a form field. Plus signs are replaced with %20 so that either encoding of spaces
        // compares equal.
        Assert.Equal("task_token=task-1&query=" + Uri.EscapeDataString("""{"query":{"source":"https://site/a.mp4"}}"""), handler.Sent[2].Body.Replace("+", "%20"));
        // Status is requested with the plural task_tokens field, and the percent 40.5 is read back
        // from the statuses map under the same token.
        Assert.Equal("task_tokens=task-1", handler.Sent[3].Body);
    }

    [Fact]
    public async Task TranscodingClient_QencodeErrorsHttpFailuresAndUnreachableHostsGiveNull()
    {
        // A reply with a nonzero error field counts as a failure even when the HTTP status is
        // success.
        Assert.Null(await Transcoding(new(_ => RecordingHandler.Json("""{"error":3,"message":"bad key"}"""))).GetAccessTokenAsync());
        Assert.False(await Transcoding(new(_ => RecordingHandler.Json("""{"error":8}"""))).StartEncodeAsync("t", new JsonObject()));
        Assert.Null(await Transcoding(new(_ => new HttpResponseMessage(HttpStatusCode.BadGateway))).CreateTaskAsync("t"));
        // An HTML body where JSON is expected gives null, not a parse exception.
        Assert.Null(await Transcoding(new(_ => RecordingHandler.Json("<html>"))).GetStatusAsync("t"));
        // A handler that throws simulates an unreachable host; the client catches the exception
        // and returns null.
        Assert.Null(await Transcoding(new(_ => throw new HttpRequestException("refused"))).GetStatusAsync("t"));
    }

    [Fact]
    public async Task AuthClient_ExchangesTheKeyForABearerToken()
    {
        // Unlike the form-posting transcoding client, the auth client sends the key as a JSON body
        // and reads access_token from the reply.
        var handler = new RecordingHandler(_ => RecordingHandler.Json("""{"access_token":"bearer-1","token_expire":"x"}"""));
        var client = new QencodeAuthApiClient(new HttpClient(handler), Fakes.Settings(s => s.AuthApiBaseUrl = "https://auth.test"), Fakes.Log<QencodeAuthApiClient>());

        Assert.Equal("bearer-1", await client.GetAccessTokenAsync());
        Assert.Equal("https://auth.test/v1/auth/access-token", handler.Sent[0].Request.RequestUri!.ToString());
        Assert.Equal("""{"api_key":"key-123456789"}""", handler.Sent[0].Body);

        var refused = new QencodeAuthApiClient(
            new HttpClient(new RecordingHandler(_ => new HttpResponseMessage(HttpStatusCode.Unauthorized))), Fakes.Settings(), Fakes.Log<QencodeAuthApiClient>());
        // A 401 response leaves the caller seeing only that no token is available.
        Assert.Null(await refused.GetAccessTokenAsync());
    }

    [Fact]
    public async Task AccountClient_ListsAndFetchesTemplatesWithTheBearerToken()
    {
        // Any path other than /v1/templates gets the single-template reply.
        var handler = new RecordingHandler(request => request.RequestUri!.AbsolutePath == "/v1/templates"
            ? RecordingHandler.Json("""{"templates":[{"id":"t1","name":"Web HD","description":"d"}],"total":1}""")
            : RecordingHandler.Json("""{"id":"t1","name":"Web HD","query":{"query":{"format":[]}}}"""));
        var client = Account(handler);

        // The search text is escaped as web%20hd in the query string, and limit and offset are
        // sent explicitly.
        var templates = await client.ListTemplatesAsync("web hd", limit: 1000, offset: 0);
        var template = await client.GetTemplateAsync("t1");

        Assert.Equal("Web HD", Assert.Single(templates!).Name);
        // The template's query is kept as a JsonObject node rather than as a string.
        Assert.IsType<JsonObject>(template!.Query!["query"]);
        Assert.Equal("https://account.test/v1/templates?search=web%20hd&limit=1000&offset=0", handler.Sent[0].Request.RequestUri!.AbsoluteUri);
        // The second request carries the token from the substituted auth client as a Bearer
        // authorization header.
        Assert.Equal("Bearer bearer-1", handler.Sent[1].Request.Headers.Authorization!.ToString());
        Assert.Equal("/v1/templates/t1", handler.Sent[1].Request.RequestUri!.AbsolutePath);
    }

    [Fact]
    public async Task AccountClient_FailuresGiveNull()
    {
        // A 404 gives null even when its body is valid JSON.
        Assert.Null(await Account(new(_ => RecordingHandler.Json("{}", HttpStatusCode.NotFound))).GetTemplateAsync("gone"));
        Assert.Null(await Account(new(_ => new HttpResponseMessage(HttpStatusCode.Unauthorized))).ListTemplatesAsync());

        var noToken = new RecordingHandler(_ => RecordingHandler.Json("""{"templates":[]}"""));
        // With no bearer token the client returns null and never sends a request, which the empty
        // Sent list confirms.
        Assert.Null(await Account(noToken, token: null).ListTemplatesAsync());
        Assert.Empty(noToken.Sent);
    }
}
