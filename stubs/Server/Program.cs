// Stands in for the maker's web servers (see shared STANDINS.md): the account site, the simulator's
// client API, the CDN and the notifier on one Kestrel over HTTPS, plus "try" routes that play the
// website's side for whoever tries the client. Settings (env or --KEY=value): REPO_ROOT, STATE_DIR,
// CERT_FILE, KEY_FILE, SIM_VERSION (1), SAS_LIFETIME_MINUTES (1440), SLOT_TIMEOUT_MINUTES (5),
// LISTEN_ADDRESS (127.0.0.1), LISTEN_PORT (443), USERS_FILE, DATA_FILE.
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using GarmetraStandIn;
using Newtonsoft.Json.Linq;
using TeamRobot;
using TeamRobot.Wow;
using TeamRobot.Wow.Simulator;
using TeamRobot.Wow.Simulator.Batch;
using TeamRobot.Wow.Simulator.Data;
using TeamRobot.Wow.Simulator.Input;

var builder = WebApplication.CreateBuilder(args);
string Setting(string key, string fallback) => string.IsNullOrEmpty(builder.Configuration[key]) ? fallback : builder.Configuration[key];
string Here(string file) => Path.Combine(AppContext.BaseDirectory, file);
TimeSpan Minutes(string key, string fallback) => TimeSpan.FromMinutes(double.Parse(Setting(key, fallback), CultureInfo.InvariantCulture));

var stateDir = Setting("STATE_DIR", Here("state"));
var certificate = X509Certificate2.CreateFromPemFile(Setting("CERT_FILE", null), Setting("KEY_FILE", null));
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Parse(Setting("LISTEN_ADDRESS", "127.0.0.1")),
    int.Parse(Setting("LISTEN_PORT", "443")), l => l.UseHttps(certificate)));
builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
var app = builder.Build();

var store = new Store(stateDir, Setting("USERS_FILE", Here("users.json")), Minutes("SLOT_TIMEOUT_MINUTES", "5"));
var storage = new Storage(Minutes("SAS_LIFETIME_MINUTES", "1440"));
var data = new GameData(Setting("DATA_FILE", Here("data.json")));
var builds = new ClientBuilds(Setting("REPO_ROOT", null) ?? throw new InvalidOperationException("REPO_ROOT is not set."),
    Path.Combine(stateDir, "publish"), app.Logger);
var announced = int.Parse(Setting("SIM_VERSION", "1"));
_ = builds.GetZipAsync(announced);
app.Lifetime.ApplicationStopping.Register(builds.Stop);

// A body that is not the JSON or gzip a route expects is the sender's fault.
app.Use(async (context, next) =>
{
    try
    {
        await next();
    }
    catch (Exception ex) when (ex is Newtonsoft.Json.JsonException || ex is InvalidDataException)
    {
        context.Response.StatusCode = 400;
        await context.Response.WriteAsync(ex.Message);
    }
});

// Account site, CDN and notifier.
app.MapPost("/account/loginclient", async (HttpRequest request) =>
{
    var login = await ReadAsync<LoginRequest>(request);
    var (status, token, message) = store.Login(login?.Username, login?.Password, login?.IsToken ?? false);
    return status == 200 ? Json(new { Token = token }) : Json(new { Message = message }, status);
});

app.MapGet("/api/wow/sim/version2", () => Results.Text(announced.ToString(CultureInfo.InvariantCulture)));

app.MapGet("/wowsite/client/{file}", async (string file) =>
{
    var match = Regex.Match(file, @"^DraneNixClient-any-([1-9]\d{0,5})\.zip$");
    if (!match.Success)
    {
        return Results.NotFound();
    }
    try
    {
        return Results.File(await builds.GetZipAsync(int.Parse(match.Groups[1].Value)), "application/zip", file);
    }
    catch (InvalidOperationException ex)
    {
        return Results.Text(ex.Message, statusCode: 500);
    }
});

app.MapPost("/api/notify/complete/{reportId}", (string reportId) =>
{
    store.Add(x => x.Notified, reportId);
    return Results.Ok();
});

// Simulator client API: these three take no sign-in, every other route needs username and token.
app.MapGet("/api/wow/client/ping", () => Results.Ok());

app.MapGet("/api/wow/client/rawscaledata", (HttpRequest request) =>
    int.TryParse(request.Query["version"], out _) ? Json(GameData.RawScaleData()) : Json(new { Message = "version is required." }, 400));

app.MapPost("/api/wow/client/logerror", async (HttpRequest request) =>
{
    store.Add(x => x.Errors, await ReadAsync<ErrorData>(request) ?? new ErrorData());
    return Results.Ok();
});

var client = app.MapGroup("/api/wow/client").AddEndpointFilter(async (context, next) =>
{
    var query = context.HttpContext.Request.Query;
    var user = store.CheckToken(query["username"], query["token"]);
    if (user == null)
    {
        return Json(new { Message = "Not signed in." }, 401);
    }
    context.HttpContext.Items["user"] = user;
    return await next(context);
});

client.MapPost("/connect", async (HttpContext context) =>
{
    var clientId = store.Connect(UserOf(context), JsonUtility.DeserializeObject<string>(await BodyAsync(context.Request)));
    if (clientId == null)
    {
        return Json(new { Message = "Too many clients are connected." }, 409);
    }
    var response = await storage.CredentialsAsync(UserOf(context));
    response.ClientId = clientId;
    return Json(response);
});

client.MapDelete("/connect", (HttpContext context) =>
    store.Disconnect(UserOf(context), context.Request.Query["clienttoken"]) ? Results.Ok() : Json(new { Message = "Unknown client." }, 404));

client.MapPost("/ping", async (HttpContext context) =>
{
    var ping = await ReadAsync<ConnectRequest>(context.Request);
    if (ping == null || !store.Ping(UserOf(context), ping))
    {
        return Json(new { Message = "Unknown client." }, 404);
    }
    var refresh = string.Equals(context.Request.Query["refresh"], "true", StringComparison.OrdinalIgnoreCase);
    var response = refresh ? await storage.CredentialsAsync(UserOf(context)) : new ConnectResponse();
    response.ClientId = ping.ClientId;
    return Json(response);
});

// A parameter other than HttpContext keeps this lambda from binding as a RequestDelegate, which would drop its result.
client.MapPost("/payload", async (HttpRequest request) => Json(data.Fill(await ReadAsync<SimPayload>(request) ?? new SimPayload())));

client.MapPost("/transformstrategy", async (HttpContext context) =>
{
    var raw = await ReadAsync<RawGearingStrategy>(context.Request);
    var weights = GameData.LeastSquares(raw?.Samples, raw?.Values);
    if (weights == null)
    {
        return Json(new { Message = "No solution to the regression could be found." }, 400);
    }
    raw.Weights = weights;
    return Json(raw);
});

client.MapGet("/report/{id}", (string id, HttpContext context) =>
{
    var report = store.GetReport(id);
    return report?.Username == UserOf(context) ? Json(report) : Results.NotFound();
});

client.MapPost("/report", async (HttpContext context) =>
{
    var report = await ReadAsync<SimReport>(context.Request);
    if (report == null || store.GetReport(report.Id)?.Username != UserOf(context))
    {
        return Results.NotFound();
    }
    report.Username = UserOf(context);
    store.SaveReport(report);
    return Results.Ok();
});

client.MapPost("/report/csv/{id}", async (string id, HttpContext context) =>
    store.GetReport(id)?.Username == UserOf(context) ? Json(new { CsvUrl = await storage.CsvUploadUrlAsync(id) }) : Results.NotFound());

client.MapPost("/report/chunk/{clientId}", (string clientId, HttpContext context) => ChunkAsync(clientId, context, false));
client.MapDelete("/report/chunk/{clientId}", (string clientId, HttpContext context) => ChunkAsync(clientId, context, true));

// The website's side, for whoever tries the client.
app.MapPost("/api/try/version", async (HttpRequest request) =>
{
    string text = request.Query["version"];
    if (string.IsNullOrEmpty(text))
    {
        text = (await BodyAsync(request)).Trim();
        text = text.StartsWith('{') ? (string)JObject.Parse(text)["Version"] : text.Trim('"');
    }
    if (!int.TryParse(text, out var version) || version < 1)
    {
        return Json(new { Message = "version must be a whole number of at least 1." }, 400);
    }
    announced = version;
    _ = builds.GetZipAsync(version);
    return Json(new { Version = version });
});

app.MapPost("/api/try/simulate", async (HttpRequest request) =>
{
    var submit = await ReadAsync<TrySubmit>(request);
    if (submit?.Setup == null || !store.IsUser(submit.Username))
    {
        return Json(new { Message = "Username (a known user) and Setup are required." }, 400);
    }
    var report = NewReport(submit, 0);
    await storage.AddMessageAsync(Storage.RunQueue(report.Username), $"{report.SimVersion};{report.Id}");
    return Json(report);
});

app.MapPost("/api/try/batch", async (HttpRequest request) =>
{
    var submit = await ReadAsync<TrySubmit>(request);
    var variants = submit?.Setup?.Setup?.BatchParameters?.Variants?.Count ?? 0;
    if (variants == 0 || !store.IsUser(submit.Username))
    {
        return Json(new { Message = "Username (a known user) and a Setup with batch variants are required." }, 400);
    }
    var chunks = Enumerable.Range(0, variants).Chunk(submit.ChunkSize > 0 ? submit.ChunkSize : variants).ToList();
    var report = NewReport(submit, chunks.Count);
    for (var i = 0; i < chunks.Count; i++)
    {
        var message = new SimBatchQueueMessage { ReportId = report.Id, ChunkNumber = i + 1, VariantIndexes = chunks[i].ToList() };
        await storage.AddMessageAsync(Storage.ChunkQueue(report.Username), message.Compress());
    }
    return Json(report);
});

app.MapPost("/api/try/gnchunk", async (HttpRequest request) =>
{
    var submit = await ReadAsync<TrySubmit>(request);
    if (submit?.Setup == null || (submit.Username != null && !store.IsUser(submit.Username)))
    {
        return Json(new { Message = "Setup is required; Username, if given, must be a known user." }, 400);
    }
    var report = NewReport(submit, 1);
    var message = new SimBatchQueueMessage
    {
        ReportId = report.Id,
        ChunkNumber = 1,
        IsGlobalNetwork = true,
        Setup = submit.Setup,
        VariantIndexes = submit.VariantIndexes ?? Enumerable.Range(0, submit.Setup.Setup?.BatchParameters?.Variants?.Count ?? 0).ToList()
    };
    await storage.AddMessageAsync(Storage.GN_QUEUE, message.Compress());
    return Json(report);
});

app.MapGet("/api/try/report/{id}", async (string id) =>
{
    var report = store.GetReport(id);
    return report == null ? Results.NotFound() : Json(new
    {
        Report = report,
        ChunkRows = report.Username == null ? null : await storage.ChunkRowsAsync(report.Username, id),
        GlobalNetworkChunks = store.Read(x => x.GlobalNetworkChunks.Where(c => c.Result.ReportId == id).ToList()),
        Notified = store.Read(x => x.Notified.Contains(id)),
        CsvUrl = await storage.CsvReadUrlAsync(id)
    });
});

app.MapGet("/api/try/state", () =>
    Results.Text(store.Snapshot(new { AnnouncedVersion = announced, PublishedVersions = builds.Published() }), "application/json", Encoding.UTF8));

app.Run();

// A Global Network chunk's result (POST) or error (DELETE): gzip of WowSettings.GameText output,
// whose check must hold for the client id in the path.
async Task<IResult> ChunkAsync(string clientId, HttpContext context, bool isError)
{
    if (!store.OwnsClient(UserOf(context), clientId))
    {
        return Json(new { Message = "Unknown client." }, 404);
    }
    var text = await BodyAsync(context.Request);
    var json = text.Substring(text.IndexOf('\n') + 1);
    using var md5 = MD5.Create();
    var result = new WowSettings().GameText(clientId, json, md5) == text ? JsonUtility.DeserializeObject<SimChunkResult>(json) : null;
    if (result?.ReportId == null)
    {
        return Json(new { Message = "The chunk result does not check out." }, 400);
    }
    store.Add(x => x.GlobalNetworkChunks, new GnChunkRecord(clientId, UserOf(context), isError, DateTime.UtcNow, result));
    return Results.Ok();
}

SimReport NewReport(TrySubmit submit, int chunkCount)
{
    var report = new SimReport
    {
        Id = TrUtil.NewGuid(),
        Username = submit.Username?.ToLowerInvariant(),
        SimVersion = submit.Version ?? announced,
        Status = SimRunStatuses.Queued,
        Setup = submit.Setup,
        ChunkCount = chunkCount
    };
    store.SaveReport(report);
    return report;
}

static string UserOf(HttpContext context)
{
    return (string)context.Items["user"];
}

static IResult Json(object value, int status = 200)
{
    return Results.Text(JsonUtility.SerializeObject(value), "application/json", Encoding.UTF8, status);
}

/// <summary>
/// The body as text, inflated here when it came gzipped (Content-Encoding: gzip).
/// </summary>
static async Task<string> BodyAsync(HttpRequest request)
{
    var body = request.Headers.ContentEncoding.ToString().Contains("gzip", StringComparison.OrdinalIgnoreCase)
        ? new GZipStream(request.Body, CompressionMode.Decompress)
        : request.Body;
    using var reader = new StreamReader(body, Encoding.UTF8);
    return await reader.ReadToEndAsync();
}

static async Task<T> ReadAsync<T>(HttpRequest request)
{
    return JsonUtility.DeserializeObject<T>(await BodyAsync(request));
}
