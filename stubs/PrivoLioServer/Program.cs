// A stand-in for the PrivoLio server, which can't be had here: the api_v3 calls that the client
// makes (login, link, folders, upload) and the per-user socket that carries alerts. Accounts come
// from accounts.json beside it; tokens and sockets live in memory; uploads go to the folder named
// by --uploads, else a temporary one.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Limits.MaxRequestBodySize = null);
var app = builder.Build();

var accounts = JsonSerializer.Deserialize<List<Account>>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accounts.json")),
    new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
var uploads = app.Configuration["uploads"] ?? Directory.CreateTempSubdirectory("privolio-uploads-").FullName;
Directory.CreateDirectory(uploads);
var tokens = new ConcurrentDictionary<string, Account>();
var sockets = new ConcurrentDictionary<WebSocket, string>();
var sending = new SemaphoreSlim(1);
var lastDocumentId = 5000;

// The account whose issued token and user id the request carries, with an app key; else null.
Account? Caller(HttpRequest request) =>
    request.Headers["appKey"].ToString() != ""
    && tokens.TryGetValue(request.Headers["token"].ToString(), out var account)
    && request.Headers["userId"].ToString() == account.UserId.ToString() ? account : null;

app.UseWebSockets();

app.MapPost("/api_v3/users/login", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var account = accounts.FirstOrDefault(a => a.Email == form["email"] && a.Password == form["password"]);
    if (request.Headers["appKey"].ToString() == "" || account == null)
        return Results.Unauthorized();
    var token = Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant();
    tokens[token] = account;
    return Results.Json(new { token, userId = account.UserId });
});

app.MapGet("/api_v3/app/getLink", (HttpRequest request, string link) =>
    Caller(request) == null ? Results.Unauthorized()
        : Results.Json(new { location = $"{request.Scheme}://{request.Host}/app{link}" }));

app.MapGet("/app/{**page}", (string? page) => $"PrivoLio stand-in page: /{page}");

// Each folder is wrapped in an object keyed by its id, as the real answer has it.
app.MapPost("/api_v3/folders/getStructure", (HttpRequest request) =>
    Caller(request) is not { } account ? Results.Unauthorized()
        : Results.Json(new
        {
            rows = new
            {
                folders = new
                {
                    myBox = new { subFolders = account.Folders.ToDictionary(f => f.Id.ToString(), f => f) }
                }
            }
        }));

app.MapPost("/api_v3/upload/multipart", async (HttpRequest request) =>
{
    if (Caller(request) is not { } account)
        return Results.Unauthorized();
    var form = await request.ReadFormAsync();
    var file = form.Files["pdf"];
    var folderId = int.TryParse(form["folderId"], out var id) ? id : -1;
    if (file == null || (folderId != 0 && !account.Folders.Any(f => f.Id == folderId && f.Id >= 0)))
        return Results.BadRequest();
    var documentId = Interlocked.Increment(ref lastDocumentId);
    var name = Path.GetFileName(file.FileName.Trim('"'));
    await using (var target = File.Create(Path.Combine(uploads, $"{documentId}-{name}")))
        await file.CopyToAsync(target);
    Console.WriteLine($"uploaded document {documentId}: user {account.UserId}, folder {folderId}, file {name}, {file.Length} bytes");
    return Results.Json(new { id = documentId });
});

// Holds a user's socket open until the client closes it.
app.Map("/socket", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    sockets[socket] = context.Request.Query["userId"].ToString();
    var buffer = new byte[4096];
    try
    {
        while ((await socket.ReceiveAsync(buffer, context.RequestAborted)).MessageType != WebSocketMessageType.Close)
        {
        }
        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
    }
    catch (Exception e) when (e is WebSocketException or OperationCanceledException)
    {
    }
    finally
    {
        sockets.TryRemove(socket, out _);
    }
});

// Plays the server's side of an alert: relays the body as one text message to the user's sockets.
app.MapPost("/send", async (HttpRequest request, string userId) =>
{
    var message = Encoding.UTF8.GetBytes(await new StreamReader(request.Body).ReadToEndAsync());
    var delivered = 0;
    foreach (var (socket, owner) in sockets)
    {
        if (owner != userId || socket.State != WebSocketState.Open)
            continue;
        await sending.WaitAsync();
        try
        {
            await socket.SendAsync(message, WebSocketMessageType.Text, true, CancellationToken.None);
            delivered++;
        }
        catch (WebSocketException)
        {
        }
        finally
        {
            sending.Release();
        }
    }
    return Results.Json(new { delivered });
});

app.Run();

record Folder(int Id, string Name);
record Account(string Email, string Password, int UserId, List<Folder> Folders);
