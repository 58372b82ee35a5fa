// Stand-in for the cloud back end of TelemedicineDicomListener: Portal, XLoad, the SignalR hub, blob storage,
// LKCloud and the installer, all on one address, with its state in memory and uploads under --data.
// Start: dotnet run --project stubs/CloudStandIn -- --urls http://127.0.0.1:5080 --data <folder> [--seed <seed.json>]
// Seed paths (files, blobRoot, installerRoot) are relative to the seed file. [auth] = "Authorization: Bearer <P1 token>";
// "wrapped" = {code, message, data}.
// Portal (base /):
//   P1  POST api/v1/identity/signin {username,password}          wrapped {accessToken{token,expiresAt}, userInfo{id,email}}; 400 if wrong
//   P2  GET  api/v1/doctors/light-client-settings [auth]           wrapped {isModalityWorklistEnabled}
//   P3  GET  api/v2/applicationsettings?applicationType=..         {version{latestVersion,updateType,isMandatory,downloadUrl,title,releaseNotes}}
//   P4  GET  api/v1/exchangegroups [auth]   P5 GET api/v1/exchange/destinations [auth]
//   P6  POST api/v1/studies/doctor/viewupload/{salt} [auth] multipart "file"  wrapped [{id,salt,fileName,size}]
//   P7  POST api/v1/studies/doctor/viewload [auth] JSON array      P8 POST api/v1/studies/doctor/uploadstudyreport?patientStudyId=&studyDate= [auth]
//   P9  GET  api/v1/lc_download/studies/?page=&perPage= [auth]     P10 GET api/v1/lc_download/chunks?studyId=&page=&perPage= [auth]
//   P11 GET  api/v1/lc_download/chunks/{id} [auth]                 P12 GET api/v1/studies/pacsstudies?pageNumber=&pageSize=&filters [auth]
//   Hub /signalr/pacsclient?userId=<id> [auth: header or access_token query]
// XLoad (base /xload/, all [auth]):
//   X1 POST api/Studies/Upload/Personal  X2 POST api/Studies/Upload/Exchange  X3A POST api/Studies/Upload/CloudExchange (JobResult)
//   X3-X5 POST api/Studies/Upload/CloudExchangeSends | CloudExchangeInviteSends | CloudExchangePatientSends (JobResult)
//   GET api/jobs/{id}/job[?jobResponseFormat=1|2]  X6 POST api/studies/download/pacs ["<id>"]  X8 GET api/Studies/Download/Archive?token=
// Blob: GET /blob/access-probe/access-probe (200, or 403 AuthorizationFailure), GET /blob/{path}.  Installer: GET /installer/{name}.msi
// LKCloud: GET /lkcloud/api/appointments?from=&to=, GET /lkcloud/api/patients/{id} (headers X-Subscriber-Key, X-Site-Service-Key)
// Admin (no auth): GET/DELETE /admin/uploads, GET /admin/jobs, GET /admin/requests, PUT /admin/applicationsettings,
//   PUT /admin/lightclientsettings, PUT /admin/blobaccess?allowed=, PUT /admin/joboutcome?status=Finished|Failed, POST /admin/tokens/revoke
// Web UI: POST /webui/send/{method}[?to=all] (JSON array of args, first is userId), GET /webui/replies?requestId=, GET /webui/connections
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
builder.Services.Configure<FormOptions>(o => { o.MultipartBodyLengthLimit = long.MaxValue; o.ValueLengthLimit = int.MaxValue; });
builder.Services.AddSignalR().AddJsonProtocol(o =>
{
    o.PayloadSerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
    o.PayloadSerializerOptions.PropertyNameCaseInsensitive = true;
});
var st = new State(
    Path.GetFullPath(builder.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json")),
    Path.GetFullPath(builder.Configuration["data"] ?? Path.Combine(Path.GetTempPath(), "CloudStandIn-data")));
builder.Services.AddSingleton(st);
var app = builder.Build();
Console.WriteLine($"CloudStandIn: seed {st.SeedPath}, data {st.DataDir}, account {st.Seed.Account.Email}");

app.Use(async (ctx, next) =>
{
    await next();
    st.LogRequest(ctx.Request.Method, ctx.Request.Path + ctx.Request.QueryString, ctx.Response.StatusCode);
});
app.Use(async (ctx, next) =>
{
    if (ctx.Request.Path.StartsWithSegments("/signalr/pacsclient"))
    {
        var user = st.UserOf(ctx);
        if (user is null) { await Api.Wrap(401, "Unauthorized").ExecuteAsync(ctx); return; }
        if (!Guid.TryParse(ctx.Request.Query["userId"], out var qid) || qid != user) { await Api.Wrap(403, "userId does not match the token").ExecuteAsync(ctx); return; }
    }
    await next();
});
app.MapHub<PacsHub>("/signalr/pacsclient");

// ---- Portal ----
app.MapPost("/api/v1/identity/signin", async (HttpRequest req) =>
{
    JsonNode? body = null;
    try { body = await Api.ReadJson(req); } catch (JsonException) { }
    var acc = st.Seed.Account;
    if (!string.Equals((string?)body?["username"], acc.Email, StringComparison.OrdinalIgnoreCase) || (string?)body?["password"] != acc.Password)
        return Api.Wrap(400, "Invalid username or password");
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    var expires = DateTime.UtcNow.AddSeconds(st.Seed.TokenLifetimeSeconds);
    st.Tokens[token] = (acc.UserId, expires);
    return Api.Ok(new { accessToken = new { token, expiresAt = expires }, userInfo = new { id = acc.UserId, email = acc.Email } });
});
app.MapGet("/api/v2/applicationsettings", (HttpRequest req) =>
{
    var node = st.AppSettings.DeepClone();
    if (node["version"] is JsonObject v && (string?)v["downloadUrl"] is { } url && !url.Contains("://"))
        v["downloadUrl"] = $"{req.Scheme}://{req.Host}/{url.TrimStart('/')}";
    return Results.Json(node);
});

var auth = app.MapGroup("/").AddEndpointFilter(async (ctx, next) =>
    st.UserOf(ctx.HttpContext) is null ? Api.Wrap(401, "Unauthorized") : await next(ctx));

auth.MapGet("api/v1/doctors/light-client-settings", () => Api.Ok(st.LightClient.DeepClone()));
auth.MapGet("api/v1/exchangegroups", () => Api.Ok(st.Seed.ExchangeGroups));
auth.MapGet("api/v1/exchange/destinations", () => Api.Ok(st.Seed.Destinations));
auth.MapPost("api/v1/studies/doctor/viewupload/{salt}", async (string salt, HttpRequest req) =>
{
    var form = await Api.Form(req);
    if (form is null || form.Files.Count == 0) return Api.Wrap(400, "No file");
    var up = await st.Record(req, "viewupload", form);
    return Api.Ok(up.Files.Select(f => new { id = f.Id, salt, fileName = f.Name, size = f.Size }).ToList());
});
auth.MapPost("api/v1/studies/doctor/viewload", async (HttpRequest req) =>
{
    var body = await Api.ReadJson(req);
    if (body is not JsonArray studies) return Api.Wrap(400, "A JSON array is expected");
    // Every id must be one that P6 (viewupload) handed out.
    foreach (var s in studies)
    {
        var id = s is JsonObject o && o["id"] is JsonValue v && v.TryGetValue<string>(out var text) ? text : null;
        if (id is null) return Api.Wrap(400, "An uploaded study without an id");
        if (!st.StudyFiles.TryGetValue(id, out var kind) || kind != "viewupload") return Api.Wrap(404, $"Uploaded study {id} not found");
    }
    await st.Record(req, "viewload", null, body);
    return Api.Ok(null);
});
auth.MapPost("api/v1/studies/doctor/uploadstudyreport", async (HttpRequest req) =>
{
    var pid = (string?)req.Query["patientStudyId"];
    var date = (string?)req.Query["studyDate"];
    DateTime day = default;
    if (!string.IsNullOrEmpty(date) && !DateTime.TryParseExact(date, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out day))
        return Api.Wrap(400, "studyDate must be yyyy-MM-dd");
    // The patient's study on that day; with no date (a report named without one), the patient's latest study.
    var study = st.Seed.PacsStudies.Where(s => string.Equals(s.PatientId, pid, StringComparison.OrdinalIgnoreCase)
            && (string.IsNullOrEmpty(date) || s.StudyDate.Date == day))
        .OrderByDescending(s => s.StudyDate).FirstOrDefault();
    if (study is null) return Api.Wrap(404, "Study Not Found");
    var form = await Api.Form(req);
    if (form is null || form.Files.Count == 0) return Api.Wrap(400, "No file");
    await st.Record(req, "studyreport", form);
    return Api.Ok(new { studyInstanceUid = study.StudyInstanceUid, studyId = study.Id });
});
auth.MapGet("api/v1/lc_download/studies", (HttpRequest req) =>
    Api.Ok(Api.Page(st.Seed.DownloadStudies, Api.Int(req, "page", 1), Api.Int(req, "perPage", 30))));
auth.MapGet("api/v1/lc_download/chunks", (HttpRequest req) =>
{
    var chunks = st.Seed.Chunks.AsEnumerable();
    if (Guid.TryParse(req.Query["studyId"], out var sid)) chunks = chunks.Where(c => c.StudyId == sid);
    return Api.Ok(Api.Page(chunks.Select(c => st.Chunk(c, req)), Api.Int(req, "page", 1), Api.Int(req, "perPage", 30)));
});
auth.MapGet("api/v1/lc_download/chunks/{id}", (string id, HttpRequest req) =>
    st.Seed.Chunks.FirstOrDefault(c => c.Id.ToString() == id.ToLowerInvariant()) is { } c ? Api.Ok(st.Chunk(c, req)) : Api.Wrap(404, "Chunk not found"));
auth.MapGet("api/v1/studies/pacsstudies", (HttpRequest req) =>
{
    var q = req.Query;
    bool Has(string? value, string key) => string.IsNullOrEmpty(q[key]) || (value ?? "").Contains(q[key]!, StringComparison.OrdinalIgnoreCase);
    DateTime? Date(string key) => DateTime.TryParseExact(q[key], "MM-dd-yyyy", null, System.Globalization.DateTimeStyles.None, out var v) ? v : null;
    var from = Date("fromDate"); var to = Date("toDate");
    var items = st.Seed.PacsStudies.Where(s => Has(s.PatientName, "patientName") && Has(s.PatientId, "patientId") && Has(s.StudyId, "studyId")
        && Has(s.StudyDescription, "studyDescription") && Has(s.AccesssionNumber, "accessionNumber")
        && (string.IsNullOrEmpty(q["modality"]) || string.Equals(s.Modality, q["modality"], StringComparison.OrdinalIgnoreCase))
        && (string.IsNullOrEmpty(q["studyInstanceUid"]) || s.StudyInstanceUid == q["studyInstanceUid"])
        && (from is null || s.StudyDate.Date >= from) && (to is null || s.StudyDate.Date <= to));
    return Api.Ok(Api.Page<StudyInfo>(items, Api.Int(req, "pageNumber", 1), Api.Int(req, "pageSize", 100)));
});

// ---- XLoad ----
auth.MapPost("xload/api/Studies/Upload/Personal", async (HttpRequest req) =>
{
    var form = await Api.Form(req);
    if (form is null || form.Files.Count == 0) return Api.Wrap(400, "No files");
    var up = await st.Record(req, "personal", form);
    return Api.Ok(new { uploadId = up.N, files = up.Files.Select(f => f.Name) }, $"Uploaded {up.Files.Count} file(s)");
});
auth.MapPost("xload/api/Studies/Upload/Exchange", async (HttpRequest req) =>
{
    var form = await Api.Form(req);
    if (form is null || form.Files.Count == 0) return Api.Wrap(400, "No files");
    var data = Api.Parse(form["data"]);
    if (!Guid.TryParse((string?)data?["exchangeGroupId"], out var gid) || (gid != Guid.Empty && st.Seed.ExchangeGroups.All(g => g.Id != gid)))
        return Api.Wrap(400, "Exchange group not found");
    var up = await st.Record(req, "exchange", form);
    return Api.Ok(new { uploadId = up.N, exchangeGroupId = gid }, $"Uploaded {up.Files.Count} file(s)");
});
auth.MapPost("xload/api/Studies/Upload/CloudExchange", async (HttpRequest req) =>
{
    var form = await Api.Form(req);
    if (form is null || form.Files.Count == 0) return Results.Json(new { isSuccesful = false, result = (object?)null, message = "No files" }, statusCode: 400);
    var up = await st.Record(req, "cloudexchange", form);
    var job = st.NewJob("upload", up.Files.Select(f => f.Id).ToList());
    return Results.Json(new { isSuccesful = true, result = new { jobId = job.Id } });
});
foreach (var (route, kind) in new[] { ("CloudExchangeSends", "cloudexchangesends"), ("CloudExchangeInviteSends", "cloudexchangeinvitesends"), ("CloudExchangePatientSends", "cloudexchangepatientsends") })
    auth.MapPost("xload/api/Studies/Upload/" + route, async (HttpRequest req) =>
    {
        var body = await Api.ReadJson(req);
        var ids = (body?["StudyFileIds"] as JsonArray)?.Select(n => (string?)n).ToList() ?? [];
        string? error = ids.Count == 0 ? "No StudyFileIds" : ids.FirstOrDefault(i => i is null || !st.StudyFiles.ContainsKey(i)) is { } bad ? $"Unknown study file id {bad}" : null;
        if (error is null && kind == "cloudexchangesends")
        {
            var dests = (body?["DestinationIds"] as JsonArray)?.Select(n => (string?)n).ToList() ?? [];
            if (dests.FirstOrDefault(d => !Guid.TryParse(d, out var g) || st.Seed.Destinations.All(x => x.Id != g)) is { } badDest) error = $"Unknown destination {badDest}";
        }
        else if (error is null && string.IsNullOrWhiteSpace((string?)body?["Email"])) error = "Email is required";
        if (error is not null) return Results.Json(new { isSuccesful = false, result = (object?)null, message = error }, statusCode: 400);
        await st.Record(req, kind, null, body);
        return Results.Json(new { isSuccesful = true, result = new { jobId = Guid.NewGuid().ToString() } });
    });
auth.MapGet("xload/api/jobs/{id}/job", (string id) =>
{
    if (!st.Jobs.TryGetValue(id, out var job)) return Api.Wrap(404, "Job not found");
    var done = (DateTime.UtcNow - job.Created).TotalMilliseconds >= st.Seed.JobDelayMs;
    var failed = done && job.Outcome == "Failed";
    var status = !done ? "Processing" : failed ? "Error" : "Done";
    return Results.Json(new
    {
        code = 200, message = "OK", jobId = job.Id, jobType = job.Kind,
        jobStatus = !done ? "Running" : failed ? "Failed" : "Finished",
        jobItems = job.Items.Select(i => new { key = i, value = new { id = i, status, downloadToken = status == "Done" ? job.Token : null } })
    });
});
auth.MapPost("xload/api/studies/download/pacs", async (HttpRequest req) =>
{
    var ids = (await Api.ReadJson(req) as JsonArray)?.Select(n => (string?)n).ToList() ?? [];
    if (ids.Count == 0) return Api.Wrap(400, "No study ids");
    if (ids.FirstOrDefault(i => !Guid.TryParse(i, out var g) || st.Seed.PacsStudies.All(s => s.Id != g)) is { } bad) return Api.Wrap(404, $"Study {bad} not found");
    var job = st.NewJob("download", ids.Select(i => Guid.Parse(i!).ToString()).ToList());
    var jr = new { isSuccesful = true, result = new { jobId = job.Id } };
    return Results.Json(new { code = 200, message = "OK", data = jr, result = jr });
});
auth.MapGet("xload/api/Studies/Download/Archive", (HttpRequest req) =>
{
    var job = st.Jobs.Values.FirstOrDefault(j => j.Token != null && j.Token == req.Query["token"]);
    if (job is null) return Api.Wrap(404, "Unknown download token");
    if ((DateTime.UtcNow - job.Created).TotalMilliseconds < st.Seed.JobDelayMs || job.Outcome == "Failed") return Api.Wrap(409, "Job is not done");
    var ms = new MemoryStream();
    using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        foreach (var s in st.Seed.PacsStudies.Where(s => job.Items.Contains(s.Id.ToString())))
            foreach (var f in s.Files)
                zip.CreateEntryFromFile(st.Resolve(f), $"{s.StudyInstanceUid}/{Path.GetFileName(f)}");
    return Results.File(ms.ToArray(), "application/zip", "studies.zip");
});

// ---- Blob storage, installer, LKCloud ----
app.MapGet("/blob/{**path}", (string path, HttpContext ctx) =>
{
    if (!st.BlobAllowed) return Api.Blob(ctx, 403, "AuthorizationFailure");
    if (path == "access-probe/access-probe") return Results.Text("access-probe");
    var root = st.Resolve(st.Seed.BlobRoot) + Path.DirectorySeparatorChar;
    var full = Path.GetFullPath(Path.Combine(root, path));
    // Any Range header is ignored and the whole file comes back with 200, because Results.File
    // leaves range processing off by default; Azure Blob Storage answers a ranged GET with 206 and
    // only the requested bytes.
    return full.StartsWith(root) && File.Exists(full) ? Results.File(full, "application/octet-stream") : Api.Blob(ctx, 404, "BlobNotFound");
});
app.MapGet("/installer/{name}", (string name) =>
{
    var root = st.Resolve(st.Seed.InstallerRoot);
    var file = Path.Combine(root, Path.GetFileName(name));
    return File.Exists(file) ? Results.File(file, "application/x-msi", Path.GetFileName(name)) : Results.NotFound();
});
var lk = app.MapGroup("/lkcloud/api").AddEndpointFilter(async (ctx, next) =>
{
    var h = ctx.HttpContext.Request.Headers;
    return h["X-Subscriber-Key"] == st.Seed.LkCloud.SubscriberKey && h["X-Site-Service-Key"] == st.Seed.LkCloud.SiteServiceKey
        ? await next(ctx) : Results.Json(new { message = "Invalid subscriber or site service key" }, statusCode: 401);
});
lk.MapGet("appointments", (HttpRequest req) =>
{
    DateTime? Time(string key) => DateTime.TryParse(req.Query[key], out var v) ? v : null;
    var (from, to) = (Time("from"), Time("to"));
    var now = DateTime.Now;
    return Results.Json(st.Seed.LkCloud.Appointments
        .Select(a => (a, start: a.MinutesFromNow is { } m ? now.Date.AddHours(now.Hour).AddMinutes(now.Minute + m)
            : now.Date.AddDays(a.DayOffset).Add(TimeSpan.Parse(a.Time ?? "09:00"))))
        .Where(x => (from is null || x.start >= from) && (to is null || x.start <= to))
        .Select(x => new { x.a.Id, x.a.PatientId, start = x.start.ToString("yyyy-MM-ddTHH:mm:ss"), x.a.Type, x.a.Duration }));
});
lk.MapGet("patients/{id}", (string id) =>
    st.Seed.LkCloud.Patients.FirstOrDefault(p => p.Id == id) is { } p
        ? Results.Json(new { p.FirstName, p.LastName, p.PatientDateOfBirth, p.ChartNumber, p.Sex })
        : Results.Json(new { message = "Patient not found" }, statusCode: 404));

// ---- Admin and web UI ----
app.MapGet("/admin/uploads", () => { lock (st) return Results.Json(st.Uploads.ToList()); });
app.MapDelete("/admin/uploads", () => { lock (st) st.Uploads.Clear(); return Results.NoContent(); });
app.MapGet("/admin/jobs", () => Results.Json(st.Jobs.Values.OrderBy(j => j.Created)));
app.MapGet("/admin/requests", () => { lock (st.Requests) return Results.Json(st.Requests.ToList()); });
app.MapPut("/admin/applicationsettings", async (HttpRequest req) =>
    await Api.ReadJson(req) is JsonObject o ? Results.Json(st.AppSettings = o) : Results.BadRequest());
app.MapPut("/admin/lightclientsettings", async (HttpRequest req) =>
    await Api.ReadJson(req) is JsonObject o ? Results.Json(st.LightClient = o) : Results.BadRequest());
app.MapPut("/admin/blobaccess", (bool allowed) => Results.Json(new { allowed = st.BlobAllowed = allowed }));
app.MapPut("/admin/joboutcome", (string status) =>
    status is "Finished" or "Failed" ? Results.Json(new { status = st.JobOutcome = status }) : Results.BadRequest());
app.MapPost("/admin/tokens/revoke", () => { var n = st.Tokens.Count; st.Tokens.Clear(); return Results.Json(new { revoked = n }); });

string[] hubRequests = ["PacsListRequest", "CEchoRequest", "CFindRequest", "CGetStoreRequest", "CGetViewRequest",
    "CGetExchangeRequest", "CGetExchangeInviteRequest", "CGetExchangePatientRequest"];
app.MapPost("/webui/send/{method}", async (string method, HttpRequest req, IHubContext<PacsHub> hub) =>
{
    var name = hubRequests.FirstOrDefault(m => m.Equals(method, StringComparison.OrdinalIgnoreCase));
    if (name is null) return Results.BadRequest(new { message = $"Unknown method {method}" });
    var body = await JsonSerializer.DeserializeAsync<JsonElement>(req.Body);
    if (body.ValueKind != JsonValueKind.Array || body.GetArrayLength() == 0) return Results.BadRequest(new { message = "A JSON array of arguments is expected" });
    var argsOut = body.EnumerateArray().Select(e => (object?)e.Clone()).ToArray();
    var user = Guid.TryParse(body[0].ValueKind == JsonValueKind.String ? body[0].GetString() : null, out var u) ? u.ToString() : null;
    var targets = st.Connections.Values.Where(c => req.Query["to"] == "all" || c.UserId == user).Select(c => c.ConnectionId).ToList();
    await hub.Clients.Clients(targets).SendCoreAsync(name, argsOut);
    return Results.Json(new { method = name, sentTo = targets.Count }, statusCode: 202);
});
app.MapGet("/webui/replies", (string requestId) =>
{
    var list = st.Replies.GetOrAdd(requestId.ToLowerInvariant(), _ => []);
    lock (list) return Results.Json(list.ToList());
});
app.MapGet("/webui/connections", () => Results.Json(st.Connections.Values));

app.Run();

static class Api
{
    public static IResult Ok(object? data, string message = "OK") => Results.Json(new { code = 200, message, data });
    public static IResult Wrap(int code, string message) => Results.Json(new { code, message, data = (object?)null }, statusCode: code);
    public static int Int(HttpRequest req, string key, int def) => int.TryParse(req.Query[key], out var v) && v > 0 ? v : def;
    public static Paged<T> Page<T>(IEnumerable<T> src, int page, int size) => new(src.Skip((page - 1) * size).Take(size).ToList(), src.Count());
    static readonly JsonNodeOptions CaseInsensitive = new() { PropertyNameCaseInsensitive = true };
    public static JsonNode? Parse(string? json)
    {
        try { return string.IsNullOrWhiteSpace(json) ? null : JsonNode.Parse(json, CaseInsensitive); } catch (JsonException) { return JsonValue.Create(json); }
    }
    public static async Task<JsonNode?> ReadJson(HttpRequest req) => Parse(await new StreamReader(req.Body).ReadToEndAsync());
    public static async Task<IFormCollection?> Form(HttpRequest req) => req.HasFormContentType ? await req.ReadFormAsync() : null;
    public static IResult Blob(HttpContext ctx, int status, string code)
    {
        ctx.Response.Headers["x-ms-error-code"] = code;
        // The Message element repeats the code, and no x-ms-request-id header is sent. Azure Blob
        // Storage puts readable text followed by RequestId and Time lines in Message, and sends a
        // request id header with every reply.
        return Results.Content($"<?xml version=\"1.0\" encoding=\"utf-8\"?><Error><Code>{code}</Code><Message>{code}</Message></Error>", "application/xml", null, status);
    }
}

record Paged<T>(List<T> Items, long Total);
record Account(string Email, string Password, Guid UserId);
record ExchangeGroup(Guid Id, string Name, bool IsCorporate);
record Destination(Guid Id, string Name);
record SeedChunk(Guid Id, Guid StudyId, string Filename, string Blob, long? Size);
record StudyChunk(Guid Id, Guid StudyId, string Filename, string Url, long Size);
record LkAppointment(string Id, string PatientId, int DayOffset, string? Time, int? MinutesFromNow, string Type, string? Duration);
record LkPatient(string Id, string FirstName, string LastName, DateTime? PatientDateOfBirth, string ChartNumber, string Sex);
record LkCloud(string SubscriberKey, string SiteServiceKey, List<LkAppointment> Appointments, List<LkPatient> Patients);
record UpFile(string Id, string Name, long Size, string Sha256, bool IsDicom, string Path);
record Upload(int N, string Kind, string Route, DateTime Time, string? RequestSource, string? UserId, Dictionary<string, string?> Query,
    List<UpFile> Files, JsonNode? Data, JsonNode? Body);
record Job(string Id, string Kind, DateTime Created, List<string> Items, string Outcome, string? Token);

class StudyInfo
{
    public Guid Id { get; set; }
    public string? PatientName { get; set; }
    public string? PatientId { get; set; }
    public string? StudyId { get; set; }
    public string? StudyDescription { get; set; }
    public string? AccesssionNumber { get; set; }
    public string? Modality { get; set; }
    public string? StudyInstanceUid { get; set; }
    public string? PatientSex { get; set; }
    public string? SeriesUID { get; set; }
    public DateTime StudyDate { get; set; }
    public DateTime? PatientBirthDate { get; set; }
}
class SeedStudy : StudyInfo { public List<string> Files { get; set; } = []; }

class Seed
{
    public Account Account { get; set; } = new("doctor@example.test", "Passw0rd!", Guid.Empty);
    public int TokenLifetimeSeconds { get; set; } = 3600;
    public int JobDelayMs { get; set; } = 1500;
    public string BlobRoot { get; set; } = "seed/blobs";
    public string InstallerRoot { get; set; } = "seed/installer";
    public bool BlobAccessAllowed { get; set; } = true;
    public JsonObject LightClientSettings { get; set; } = new() { ["isModalityWorklistEnabled"] = false };
    public JsonObject ApplicationSettings { get; set; } = new();
    public List<ExchangeGroup> ExchangeGroups { get; set; } = [];
    public List<Destination> Destinations { get; set; } = [];
    public List<SeedStudy> PacsStudies { get; set; } = [];
    public List<StudyInfo> DownloadStudies { get; set; } = [];
    public List<SeedChunk> Chunks { get; set; } = [];
    public LkCloud LkCloud { get; set; } = new("", "", [], []);
}

class Connection(string connectionId, string? userId)
{
    public string ConnectionId { get; } = connectionId;
    public string? UserId { get; } = userId;
    public DateTime ConnectedAt { get; } = DateTime.UtcNow;
    public bool Mapped { get; set; }
    public JsonElement? PacsServers { get; set; }
}

class State
{
    public string SeedPath, DataDir;
    public Seed Seed;
    public JsonObject AppSettings, LightClient;
    public bool BlobAllowed;
    public string JobOutcome = "Finished";
    public ConcurrentDictionary<string, (Guid User, DateTime Expires)> Tokens = new();
    public ConcurrentDictionary<string, Job> Jobs = new();
    public ConcurrentDictionary<string, string> StudyFiles = new();   // study file id -> the kind of upload that stored it
    public ConcurrentDictionary<string, Connection> Connections = new();
    public ConcurrentDictionary<string, List<object>> Replies = new();
    public List<Upload> Uploads = [];
    public List<object> Requests = [];
    int _uploadCounter;

    public State(string seedPath, string dataDir)
    {
        (SeedPath, DataDir) = (seedPath, dataDir);
        Seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedPath), JsonSerializerOptions.Web) ?? new();
        (AppSettings, LightClient, BlobAllowed) = (Seed.ApplicationSettings, Seed.LightClientSettings, Seed.BlobAccessAllowed);
        var uploads = Directory.CreateDirectory(Path.Combine(dataDir, "uploads")).FullName;
        _uploadCounter = Directory.GetDirectories(uploads).SelectMany(Directory.GetDirectories)
            .Select(d => int.TryParse(Path.GetFileName(d), out var n) ? n : 0).DefaultIfEmpty(0).Max();
    }

    public string Resolve(string path) => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(SeedPath)!, path));

    public Guid? UserOf(HttpContext ctx)
    {
        var header = (string?)ctx.Request.Headers.Authorization;
        var token = header?.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) == true ? header[7..].Trim() : (string?)ctx.Request.Query["access_token"];
        return token != null && Tokens.TryGetValue(token, out var t) && t.Expires > DateTime.UtcNow ? t.User : null;
    }

    public void LogRequest(string method, string path, int status)
    {
        lock (Requests) { Requests.Add(new { time = DateTime.UtcNow, method, path, status }); if (Requests.Count > 2000) Requests.RemoveAt(0); }
    }

    public StudyChunk Chunk(SeedChunk c, HttpRequest req)
    {
        var file = Path.Combine(Resolve(Seed.BlobRoot), c.Blob);
        var size = c.Size ?? (File.Exists(file) ? new FileInfo(file).Length : 0);
        return new(c.Id, c.StudyId, c.Filename, $"{req.Scheme}://{req.Host}/blob/{c.Blob.TrimStart('/')}", size);
    }

    public Job NewJob(string kind, List<string> items)
    {
        var job = new Job(Guid.NewGuid().ToString(), kind, DateTime.UtcNow, items, JobOutcome,
            kind == "download" ? Convert.ToHexString(RandomNumberGenerator.GetBytes(16)) : null);
        return Jobs[job.Id] = job;
    }

    public async Task<Upload> Record(HttpRequest req, string kind, IFormCollection? form, JsonNode? body = null)
    {
        var n = Interlocked.Increment(ref _uploadCounter);
        var files = new List<UpFile>();
        if (form != null)
        {
            var dir = Directory.CreateDirectory(Path.Combine(DataDir, "uploads", kind, n.ToString())).FullName;
            foreach (var (f, i) in form.Files.Select((f, i) => (f, i)))
            {
                var name = string.Concat(Path.GetFileName(Uri.UnescapeDataString(f.FileName).Trim('"', ' ')).Split(Path.GetInvalidFileNameChars()));
                if (name.Length == 0) name = $"file{i}";
                var path = Path.Combine(dir, File.Exists(Path.Combine(dir, name)) ? $"{i}_{name}" : name);
                await using (var fs = File.Create(path)) await f.CopyToAsync(fs);
                var bytes = await File.ReadAllBytesAsync(path);
                var isDicom = bytes.Length > 132 && bytes[128] == 'D' && bytes[129] == 'I' && bytes[130] == 'C' && bytes[131] == 'M';
                var id = Guid.NewGuid().ToString();
                StudyFiles[id] = kind;
                files.Add(new(id, name, bytes.Length, Convert.ToHexStringLower(SHA256.HashData(bytes)), isDicom, path));
            }
        }
        var up = new Upload(n, kind, req.Path, DateTime.UtcNow, req.Headers["X-Request-Source"], UserOf(req.HttpContext)?.ToString(),
            req.Query.ToDictionary(q => q.Key, q => (string?)q.Value), files, Api.Parse(form?["data"]), body);
        lock (this) Uploads.Add(up);
        return up;
    }

    public void Reply(string requestId, string method, params object?[] args)
    {
        var list = Replies.GetOrAdd(requestId.ToLowerInvariant(), _ => []);
        lock (list) list.Add(new { method, args, time = DateTime.UtcNow });
    }
}

class PacsHub(State st) : Hub
{
    public override Task OnConnectedAsync()
    {
        var userId = Guid.TryParse(Context.GetHttpContext()?.Request.Query["userId"], out var u) ? u.ToString() : null;
        st.Connections[Context.ConnectionId] = new Connection(Context.ConnectionId, userId);
        return Task.CompletedTask;
    }
    public override Task OnDisconnectedAsync(Exception? exception)
    {
        st.Connections.TryRemove(Context.ConnectionId, out _);
        return Task.CompletedTask;
    }
    public void MapPacsClients(JsonElement pacsServers)
    {
        if (st.Connections.TryGetValue(Context.ConnectionId, out var c)) (c.Mapped, c.PacsServers) = (true, pacsServers.Clone());
    }
    public void PacsListResponse(string requestId, JsonElement list) => st.Reply(requestId, nameof(PacsListResponse), list.Clone());
    public void CEchoResponse(string requestId, bool success) => st.Reply(requestId, nameof(CEchoResponse), success);
    public void CFindResponse(string requestId, JsonElement? item) => st.Reply(requestId, nameof(CFindResponse), item?.Clone());
    public void ResetTimeout(string requestId) => st.Reply(requestId, nameof(ResetTimeout));
    public void CGetResponse(string requestId, bool success) => st.Reply(requestId, nameof(CGetResponse), success);
}
