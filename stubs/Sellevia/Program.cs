// Stand-in for the SELLEVIA server. It is a licence server, so it refuses every code. It serves the
// client releases in the folder SELLEVIA_RELEASES: each file <name>-<version>.exe is a release.
using System.Security.Cryptography;
using System.Text.RegularExpressions;

var releases = Environment.GetEnvironmentVariable("SELLEVIA_RELEASES")
               ?? throw new InvalidOperationException("SELLEVIA_RELEASES is not set.");
var app = WebApplication.Create(args);

app.MapPost("/codes/validate", (ValidationRequest request) => Results.Json(
    new { message = $"SELLEVIA no autoriza este código para el VIN {request.Vin}." }, statusCode: 403));

app.MapGet("/desktop/latest", () =>
{
    var latest = Directory.GetFiles(releases)
        .Select(path => (path, match: Regex.Match(Path.GetFileName(path), @"-(\d+(\.\d+){1,3})\.exe$")))
        .Where(release => release.match.Success)
        .OrderByDescending(release => Version.Parse(release.match.Groups[1].Value))
        .FirstOrDefault();
    return latest.path is null
        ? Results.NotFound()
        : Results.Json(new
        {
            version = latest.match.Groups[1].Value,
            url = "desktop/downloads/" + Path.GetFileName(latest.path),
            sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(latest.path)))
        });
});

app.MapGet("/desktop/downloads/{file}", (string file) =>
{
    var path = Path.Combine(releases, Path.GetFileName(file));
    return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
});

app.Run();

internal sealed record ValidationRequest(string Code, string Vin);
