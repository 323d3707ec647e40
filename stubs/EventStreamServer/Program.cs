// Stand-in for the event stream servers that EventStream posts to, which can't be had here.
// Run it with --urls http://127.0.0.1:8829 and point the agent's http_proxy at it: it takes each
// batch posted to /json.php, prints its events with the host they were sent to, and answers as
// EventStream.Upload expects.
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

app.MapPost("/json.php", async (HttpContext context) =>
{
    try
    {
        using var batch = await JsonDocument.ParseAsync(context.Request.Body);
        var root = batch.RootElement;
        if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("context", out _) && root.TryGetProperty("time", out _)
            && root.TryGetProperty("events", out var events) && events.ValueKind == JsonValueKind.Array)
        {
            foreach (var e in events.EnumerateArray())
            {
                Console.WriteLine(context.Request.Host + " " + e.GetRawText());
            }
            return Results.Json(new { success = true });
        }
    }
    catch (JsonException)
    {
    }
    return Results.Json(new { success = false }, statusCode: 400);
});

app.Run();
