// STAND-IN for the licence server, which cannot be had here. It answers the client's four calls and
// always refuses: no activation or renewal is granted and no backup is stored, so the program's
// licence check stays in force. Start it with: dotnet run --project stubs/LicenseServer --urls http://127.0.0.1:5080
var app = WebApplication.Create(args);

var refusal = new { ok = false, token = (string?)null, error = "خادم الترخيص المحلي لا يمنح تراخيص." };
app.MapPost("/api/v1/activate", () => Results.Json(refusal));
app.MapPost("/api/v1/renew", () => Results.Json(refusal));
app.MapPost("/api/v1/backup", () => Results.StatusCode(StatusCodes.Status403Forbidden));
app.MapGet("/api/v1/backup/latest", () => Results.StatusCode(StatusCodes.Status403Forbidden));

app.Run();
