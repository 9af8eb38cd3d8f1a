/*
 * Builds the web host, ties Live.Start and Live.Stop to the host's start and stop, then maps each
 * route to one core call whose result goes through Send. Only the config run and the log tail turn
 * exceptions into status codes. /api/events keeps its response open as an event stream.
 */
using System.Threading.Channels;
using SqlClusterMonitor.Core;

// The monitor's start: loads the settings, runs the live loops and serves their views and actions as JSON.
var app = WebApplication.CreateBuilder(args).Build();
_ = AppConfig.Current;
app.Lifetime.ApplicationStarted.Register(Live.Start);
app.Lifetime.ApplicationStopping.Register(Live.Stop);   // ChildProcesses ends the helper processes at exit

// Every answer is written by Json.Serialize, so dates, enums and names come out as the core intends; null is 404.
IResult Send(object? value) => value is null ? Results.NotFound() : Results.Text(Json.Serialize(value), "application/json");

app.MapGet("/api/overview", () => Send(Live.Overview()));
app.MapGet("/api/status", () => Send(Live.Status()));
app.MapGet("/api/health", () => Send(Live.HealthView()));
app.MapGet("/api/performance", (bool? history) => Send(Live.PerfView(history == true)));
app.MapGet("/api/misc", () => Send(Live.MiscView()));
app.MapPost("/api/misc/run", async () => { await Live.RunMisc(); return Send(Live.MiscView()); });
app.MapPost("/api/config/run", async (string? phase) =>
{
    // With no phase, phase C runs. An InvalidOperationException becomes 400 when phase is set to
    // anything but A, B or C, then 409 while ConfigCheck.Running is true, else 500. For example,
    // phase=D gives 400.
    try { return Send(ConfigCheck.Summary(await ConfigCheck.Run(phase ?? "C"))); }
    catch (InvalidOperationException ex) { return Results.Text(ex.Message, statusCode: phase is not (null or "A" or "B" or "C") ? 400 : ConfigCheck.Running ? 409 : 500); }
});
app.MapGet("/api/config/last", () => Send(ConfigCheck.Last));
app.MapGet("/api/config/history", () => Send(ConfigCheck.History()));
app.MapGet("/api/config/{id}", (string id) => Send(ConfigCheck.Load(id)));
app.MapGet("/api/log", (string? file, int? max) =>
{
    try { return Send(MonitorLog.Tail(file, max ?? 200)); }
    catch (InvalidOperationException ex) { return Results.Text(ex.Message, statusCode: 400); }
});
app.MapGet("/api/log/files", () => Send(MonitorLog.Files()));
app.MapPost("/api/log/enabled", (bool on) => { MonitorLog.SetEnabled(on); return Send(MonitorLog.Status()); });
app.MapPut("/api/log/settings", async (HttpRequest request) =>
{
    // The body is read with AppConfig.FileOptions, the options used for the settings file. The !
    // only silences the null warning, so a JSON null body reaches Apply as null.
    MonitorLog.Apply((await request.ReadFromJsonAsync<LogSettings>(AppConfig.FileOptions))!);
    return Send(MonitorLog.Status());
});
app.MapGet("/api/docs", () => Send(Docs.List()));
app.MapGet("/api/docs/page", (string file) => Send(Docs.Document(file)));
app.MapGet("/api/docs/lookup", (string key, string? doc) => Send(Docs.Lookup(key, doc)));
app.MapPost("/api/restart", () => { Live.Restart(); return Send(Live.Status()); });

// Live.Broadcast as server-sent events, until the client leaves or the monitor stops.
app.MapGet("/api/events", async (HttpContext context) =>
{
    context.Response.ContentType = "text/event-stream";
    // Forward only queues into an unbounded channel. TryWrite then never waits on this client, and
    // the writes happen on this request's own loop.
    var queue = Channel.CreateUnbounded<string>();
    void Forward(string name, object data) => queue.Writer.TryWrite($"event: {name}\ndata: {Json.Serialize(data)}\n\n");
    // The linked token ends the loop when the client disconnects or the host begins stopping. The
    // cancellation exception is swallowed, and finally unhooks Forward.
    using var stop = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, app.Lifetime.ApplicationStopping);
    Live.Broadcast += Forward;
    try
    {
        // Flushing before any event sends the headers at once, so the client sees the stream open.
        await context.Response.Body.FlushAsync(stop.Token);
        await foreach (var message in queue.Reader.ReadAllAsync(stop.Token))
        {
            await context.Response.WriteAsync(message, stop.Token);
            await context.Response.Body.FlushAsync(stop.Token);
        }
    }
    catch (OperationCanceledException) { }
    finally { Live.Broadcast -= Forward; }
});

app.Run();
