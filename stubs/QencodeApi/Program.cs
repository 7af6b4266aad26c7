// Stand-in for Qencode's transcoding, auth and account APIs, for local runs and tests only: no
// Qencode host is reachable here. One process serves all three base URLs; its state is in memory.
// It transcodes nothing: each video output carries the source's bytes, each thumbnail is a blank
// PNG placeholder, and each subtitle file is a WebVTT file with one cue over the whole video. The
// auth and account API shapes are the contract the package's clients and this stand-in share; no
// public documentation of them was found.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddHttpClient();
var app = builder.Build();

string apiKey = app.Configuration["ApiKey"] ?? "stand-in-api-key";
int stepMilliseconds = app.Configuration.GetValue("StepMilliseconds", 1000);
string templatesPath = Path.Combine(AppContext.BaseDirectory, "templates.json");

var accessTokens = new ConcurrentDictionary<string, DateTime>();
var bearerTokens = new ConcurrentDictionary<string, DateTime>();
var tasks = new ConcurrentDictionary<string, StandInTask>();
var files = new ConcurrentDictionary<string, (byte[] Bytes, string ContentType)>();
var http = app.Services.GetRequiredService<IHttpClientFactory>();
var log = app.Logger;

static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
static IResult Error(int code, string message) => Results.Json(new { error = code, message });
static string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}";

// Transcoding API: form POSTs, JSON replies with "error" 0 on success.
app.MapPost("/v1/access_token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (form["api_key"] != apiKey)
    {
        return Error(3, "Invalid API key");
    }

    string token = NewToken();
    DateTime expire = DateTime.UtcNow.AddDays(1);
    accessTokens[token] = expire;
    return Results.Json(new { error = 0, token, expire = expire.ToString("yyyy-MM-dd HH:mm:ss") });
});

app.MapPost("/v1/create_task", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (!accessTokens.TryGetValue(form["token"].ToString(), out DateTime expire) || expire < DateTime.UtcNow)
    {
        return Error(5, "Invalid token");
    }

    string taskToken = NewToken();
    tasks[taskToken] = new StandInTask(taskToken);
    // The returned upload URL points at a path this stub maps no route for, so a job here can only
    // get its file from a source URL. Qencode accepts uploads at the upload_url it returns.
    return Results.Json(new { error = 0, task_token = taskToken, upload_url = $"{BaseUrl(request)}/v1/upload_file" });
});

app.MapPost("/v1/start_encode2", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (!tasks.TryGetValue(form["task_token"].ToString(), out StandInTask? task))
    {
        return Error(6, "Invalid task token");
    }

    JsonObject? query;
    try
    {
        query = JsonNode.Parse(form["query"].ToString())?["query"] as JsonObject;
    }
    catch (JsonException)
    {
        query = null;
    }

    if (query?["source"]?.GetValue<string>() is not { Length: > 0 } source)
    {
        return Error(2, "The query has no source");
    }

    lock (task)
    {
        if (task.Started)
        {
            return Error(7, "The task has already been started");
        }

        task.Started = true;
    }

    string baseUrl = BaseUrl(request);
    _ = Task.Run(() => RunJobAsync(task, source, query["format"] as JsonArray ?? new JsonArray(), query["callback_url"]?.GetValue<string>(), baseUrl));
    return Results.Json(new { error = 0, status_url = $"{baseUrl}/v1/status" });
});

app.MapPost("/v1/status", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var statuses = new JsonObject();
    foreach (string token in form["task_tokens"].Concat(form["task_tokens[]"]).OfType<string>()
                 .SelectMany(t => t.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)))
    {
        if (tasks.TryGetValue(token, out StandInTask? task))
        {
            statuses[token] = task.Snapshot();
        }
    }

    return Results.Json(new JsonObject { ["error"] = 0, ["statuses"] = statuses });
});

app.MapGet("/files/{**path}", (string path) =>
    files.TryGetValue(path, out var file) ? Results.File(file.Bytes, file.ContentType) : Results.NotFound());

// Auth API: JSON in, JSON out, 401 for another key.
app.MapPost("/v1/auth/access-token", async (HttpRequest request) =>
{
    JsonNode? body = await JsonNode.ParseAsync(request.Body);
    if (body?["api_key"]?.GetValue<string>() != apiKey)
    {
        return Results.Json(new { detail = "Invalid API key" }, statusCode: 401);
    }

    string token = NewToken();
    DateTime expire = DateTime.UtcNow.AddDays(1);
    bearerTokens[token] = expire;
    return Results.Json(new { access_token = token, token_expire = expire.ToString("O") });
});

// Account API: the account's templates, from templates.json, behind the auth API's bearer token.
bool Authorised(HttpRequest request)
{
    string header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ", StringComparison.Ordinal)
        && bearerTokens.TryGetValue(header["Bearer ".Length..], out DateTime expire) && expire > DateTime.UtcNow;
}

JsonArray LoadTemplates() => JsonNode.Parse(File.ReadAllText(templatesPath)) as JsonArray ?? new JsonArray();

app.MapGet("/v1/templates", (HttpRequest request, string? search, int? limit, int? offset) =>
{
    if (!Authorised(request))
    {
        return Results.Json(new { detail = "Not authenticated" }, statusCode: 401);
    }

    var matching = LoadTemplates().OfType<JsonObject>()
        .Where(t => string.IsNullOrEmpty(search)
                    || (t["name"]?.GetValue<string>() ?? string.Empty).Contains(search, StringComparison.OrdinalIgnoreCase))
        .ToList();
    var page = matching.Skip(offset ?? 0).Take(limit ?? 50)
        .Select(t => (JsonNode)new JsonObject { ["id"] = t["id"]?.DeepClone(), ["name"] = t["name"]?.DeepClone(), ["description"] = t["description"]?.DeepClone() });
    return Results.Json(new JsonObject { ["templates"] = new JsonArray(page.ToArray()), ["total"] = matching.Count });
});

app.MapGet("/v1/templates/{id}", (HttpRequest request, string id) =>
{
    if (!Authorised(request))
    {
        return Results.Json(new { detail = "Not authenticated" }, statusCode: 401);
    }

    JsonObject? template = LoadTemplates().OfType<JsonObject>().FirstOrDefault(t => t["id"]?.GetValue<string>() == id);
    return template is null ? Results.Json(new { detail = "Template not found" }, statusCode: 404) : Results.Json(template);
});

app.Run();

async Task RunJobAsync(StandInTask task, string source, JsonArray format, string? callbackUrl, string baseUrl)
{
    await CallbackAsync(task, callbackUrl, "queued");
    byte[] sourceBytes;
    try
    {
        sourceBytes = await http.CreateClient().GetByteArrayAsync(source);
    }
    catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
    {
        task.Update(s =>
        {
            s["status"] = "error";
            s["error"] = 1;
            s["error_description"] = $"Could not download the source {source}: {ex.Message}";
        });
        log.LogWarning("Task {Task}: source download failed: {Message}", task.Token, ex.Message);
        await CallbackAsync(task, callbackUrl, "error", "1", $"Could not download the source {source}");
        return;
    }

    // Progress here is a timer of four steps, 20 to 80 percent, each StepMilliseconds long,
    // whatever the source. Qencode reports the encoder's actual progress.
    for (int percent = 20; percent < 100; percent += 20)
    {
        int current = percent;
        task.Update(s => { s["status"] = "encoding"; s["percent"] = current; });
        await Task.Delay(stepMilliseconds);
    }

    // Read from the source's MP4 header, so any other container reports a duration of 0 here
    // rather than the output's real length.
    double duration = Mp4Duration(sourceBytes);
    var videos = new JsonArray();
    var images = new JsonArray();
    var texts = new JsonArray();
    for (int i = 0; i < format.Count; i++)
    {
        if (format[i] is not JsonObject entry)
        {
            continue;
        }

        string output = entry["output"]?.ToString() ?? "mp4";
        string folder = $"{task.Token}/{i}";
        if (output == "thumbnail")
        {
            int width = IntOf(entry["width"]), height = IntOf(entry["height"]);
            files[$"{folder}/thumbnail.png"] = (BlankPng(Math.Max(width, 1), Math.Max(height, 1)), "image/png");
            images.Add(new JsonObject
            {
                ["url"] = $"{baseUrl}/files/{folder}/thumbnail.png",
                ["user_tag"] = entry["user_tag"]?.DeepClone(),
                ["meta"] = new JsonObject { ["width"] = width, ["height"] = height },
            });
        }
        else if (output == "speech_to_text")
        {
            files[$"{folder}/subtitles.vtt"] = (Encoding.UTF8.GetBytes(
                $"WEBVTT\n\n00:00:00.000 --> {TimeSpan.FromSeconds(Math.Max(duration, 1)):hh\\:mm\\:ss\\.fff}\n[no speech transcribed by the stand-in]\n"), "text/vtt");
            texts.Add(new JsonObject
            {
                ["url"] = $"{baseUrl}/files/{folder}",
                ["storage"] = new JsonObject { ["names"] = new JsonObject { ["vtt"] = "subtitles.vtt" } },
            });
        }
        else
        {
            (int width, int height) = SizeOf(entry);
            files[$"{folder}/video.{output}"] = (sourceBytes, "video/" + output);
            // The reported size is the source's size in MB, and meta echoes the requested frame
            // size (0 when none was given). Qencode reports the measurements of the encoded file.
            videos.Add(new JsonObject
            {
                ["url"] = $"{baseUrl}/files/{folder}/video.{output}",
                ["output_format"] = output,
                ["user_tag"] = entry["user_tag"]?.DeepClone(),
                // Qencode reports duration as a numeric string.
                ["duration"] = duration.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                ["size"] = Math.Round(sourceBytes.Length / 1048576.0, 3),
                ["meta"] = new JsonObject { ["width"] = width, ["height"] = height },
            });
        }
    }

    task.Update(s =>
    {
        s["status"] = "completed";
        s["percent"] = 100;
        s["source_size"] = sourceBytes.Length;
        s["videos"] = videos;
        s["images"] = images;
        s["texts"] = texts;
    });
    log.LogInformation("Task {Task} completed: {Videos} video(s), {Images} image(s), {Texts} text(s)", task.Token, videos.Count, images.Count, texts.Count);
    await CallbackAsync(task, callbackUrl, "saved");
}

async Task CallbackAsync(StandInTask task, string? callbackUrl, string eventName, string? errorCode = null, string? errorMessage = null)
{
    if (string.IsNullOrEmpty(callbackUrl))
    {
        return;
    }

    var fields = new Dictionary<string, string>
    {
        ["task_token"] = task.Token,
        ["event"] = eventName,
        ["callback_type"] = "task",
        ["status"] = task.Snapshot().ToJsonString(),
    };
    if (errorCode is not null)
    {
        fields["error_code"] = errorCode;
        fields["error_message"] = errorMessage ?? string.Empty;
    }

    try
    {
        using HttpResponseMessage response = await http.CreateClient().PostAsync(callbackUrl, new FormUrlEncodedContent(fields));
        log.LogInformation("Task {Task}: callback {Event} answered HTTP {Status}", task.Token, eventName, (int)response.StatusCode);
    }
    catch (HttpRequestException ex)
    {
        log.LogWarning("Task {Task}: callback {Event} failed: {Message}", task.Token, eventName, ex.Message);
    }
}

static int IntOf(JsonNode? node) => node is JsonValue v
    ? v.TryGetValue(out int i) ? i : int.TryParse(v.ToString(), out int parsed) ? parsed : 0
    : 0;

// A format entry's frame size, from "size" ("WxH") or from width and height.
static (int Width, int Height) SizeOf(JsonObject entry)
{
    string[] size = (entry["size"]?.ToString() ?? string.Empty).Split('x');
    return size.Length == 2 && int.TryParse(size[0], out int w) && int.TryParse(size[1], out int h)
        ? (w, h)
        : (IntOf(entry["width"]), IntOf(entry["height"]));
}

// The duration in seconds from an MP4's movie header (moov/mvhd); 0 when the source is not MP4.
static double Mp4Duration(byte[] data)
{
    static int Find(ReadOnlySpan<byte> span, string type, out int end)
    {
        for (int at = 0; at + 8 <= span.Length;)
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(span[at..]);
            int header = 8;
            if (size == 1 && at + 16 <= span.Length)
            {
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(span[(at + 8)..]);
                header = 16;
            }
            else if (size == 0)
            {
                size = span.Length - at;
            }

            if (size < header || at + size > span.Length)
            {
                break;
            }

            if (Encoding.ASCII.GetString(span.Slice(at + 4, 4)) == type)
            {
                end = (int)(at + size);
                return at + header;
            }

            at += (int)size;
        }

        end = -1;
        return -1;
    }

    int moov = Find(data, "moov", out int moovEnd);
    if (moov < 0)
    {
        return 0;
    }

    ReadOnlySpan<byte> box = data.AsSpan(moov, moovEnd - moov);
    int mvhd = Find(box, "mvhd", out _);
    if (mvhd < 0)
    {
        return 0;
    }

    ReadOnlySpan<byte> header = box[mvhd..];
    bool version1 = header[0] == 1;
    uint timescale = BinaryPrimitives.ReadUInt32BigEndian(header[(version1 ? 20 : 12)..]);
    ulong units = version1 ? BinaryPrimitives.ReadUInt64BigEndian(header[24..]) : BinaryPrimitives.ReadUInt32BigEndian(header[16..]);
    return timescale == 0 ? 0 : (double)units / timescale;
}

// A white PNG of the given size: the placeholder for every thumbnail.
static byte[] BlankPng(int width, int height)
{
    using var png = new MemoryStream();
    png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);

    void Chunk(string type, byte[] body)
    {
        Span<byte> number = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(number, (uint)body.Length);
        png.Write(number);
        byte[] typed = [.. Encoding.ASCII.GetBytes(type), .. body];
        png.Write(typed);
        BinaryPrimitives.WriteUInt32BigEndian(number, Crc32(typed));
        png.Write(number);
    }

    var ihdr = new byte[13];
    BinaryPrimitives.WriteUInt32BigEndian(ihdr, (uint)width);
    BinaryPrimitives.WriteUInt32BigEndian(ihdr.AsSpan(4), (uint)height);
    ihdr[8] = 8; // bit depth
    ihdr[9] = 0; // greyscale
    Chunk("IHDR", ihdr);

    using var pixels = new MemoryStream();
    using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, leaveOpen: true))
    {
        byte[] row = new byte[width + 1];
        Array.Fill(row, (byte)0xFF, 1, width);
        for (int y = 0; y < height; y++)
        {
            zlib.Write(row);
        }
    }

    Chunk("IDAT", pixels.ToArray());
    Chunk("IEND", []);
    return png.ToArray();
}

// PNG's chunk checksum (CRC-32, polynomial 0xEDB88320).
static uint Crc32(byte[] bytes)
{
    uint crc = 0xFFFFFFFF;
    foreach (byte b in bytes)
    {
        crc ^= b;
        for (int k = 0; k < 8; k++)
        {
            crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
    }

    return ~crc;
}

/// <summary>A task and its Qencode-shaped status entry, guarded by the task's own lock.</summary>
internal sealed class StandInTask(string token)
{
    private readonly JsonObject _status = new()
    {
        ["status"] = "queued",
        ["percent"] = 0,
        ["error"] = 0,
        ["error_description"] = null,
        ["videos"] = new JsonArray(),
        ["images"] = new JsonArray(),
        ["texts"] = new JsonArray(),
    };

    public string Token { get; } = token;

    public bool Started { get; set; }

    public void Update(Action<JsonObject> change)
    {
        lock (this)
        {
            change(_status);
        }
    }

    public JsonNode Snapshot()
    {
        lock (this)
        {
            return _status.DeepClone();
        }
    }
}
