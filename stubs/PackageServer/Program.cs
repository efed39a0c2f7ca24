// Stand-in for the package server (not the real repository): a small working server for tries
// and tests. It keeps pushed .yak files and an index of packages, versions, owners and users
// in a data folder on disk, and answers the calls that yak's RemotePackageRepository makes.
// Tokens are what the sign-in stand-in issues: "header.payload." with {"email", "name"} in the
// payload, unsigned. Start: dotnet run --project stubs/PackageServer -- --urls http://127.0.0.1:5000 [--data DIR]
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using YamlDotNet.Serialization;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var data = Path.GetFullPath(app.Configuration["data"] ?? "yak-server-data");
Directory.CreateDirectory(data);
var indexPath = Path.Combine(data, "index.json");
var index = File.Exists(indexPath) ? JsonSerializer.Deserialize<Index>(File.ReadAllText(indexPath)) : new Index();

IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);
void Save() => File.WriteAllText(indexPath, JsonSerializer.Serialize(index));

User? Caller(HttpRequest request)
{
  var header = request.Headers.Authorization.ToString();
  var parts = header.StartsWith("Bearer ") ? header.Substring(7).Split('.') : new string[0];
  if (parts.Length != 3)
    return null;
  try
  {
    var payload = parts[1].Replace('-', '+').Replace('_', '/');
    payload += new string('=', (4 - payload.Length % 4) % 4);
    var user = JsonSerializer.Deserialize<User>(Convert.FromBase64String(payload), new JsonSerializerOptions(JsonSerializerDefaults.Web));
    return string.IsNullOrEmpty(user?.Email) ? null : user;
  }
  catch (Exception)
  {
    return null;
  }
}

PackageEntry? Find(string name) =>
  index.Packages.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));

object? Summary(PackageEntry p)
{
  var shown = p.Shown().ToList();
  var latest = shown.FirstOrDefault(v => !v.Prerelease) ?? shown.FirstOrDefault();
  return latest == null ? null : new { name = p.Name, version = latest.Number };
}

// Answers with the package the caller owns, or with the error that stops the call.
IResult? Owned(HttpRequest request, string name, out PackageEntry package)
{
  package = Find(name)!;
  var user = Caller(request);
  if (user == null)
    return Error(401, "Invalid or missing token");
  if (package == null)
    return Error(404, $"Package '{name}' not found");
  if (!package.Owners.Contains(user.Email, StringComparer.OrdinalIgnoreCase))
    return Error(403, $"You are not an owner of '{package.Name}'");
  return null;
}

IResult SetYanked(HttpRequest request, string name, string version, bool yanked)
{
  lock (index)
  {
    if (Owned(request, name, out var package) is IResult error)
      return error;
    var v = package.Versions.FirstOrDefault(x => x.Number == version);
    if (v == null)
      return Error(404, $"Version {version} of '{package.Name}' not found");
    v.Yanked = yanked;
    Save();
    return Results.Json(new { number = v.Number, prerelease = v.Prerelease });
  }
}

app.MapGet("/packages", () => { lock (index) return Results.Json(index.Packages.Select(Summary).Where(s => s != null)); });

app.MapGet("/packages/{name}", (string name) =>
{
  lock (index)
    return Find(name) is PackageEntry p && Summary(p) is object s ? Results.Json(s) : Error(404, $"Package '{name}' not found");
});

app.MapGet("/search", (string? q) =>
{
  lock (index)
    return Results.Json(index.Packages
      .Where(p => string.IsNullOrEmpty(q) || p.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
        || (p.Description ?? "").Contains(q, StringComparison.OrdinalIgnoreCase))
      .Select(Summary).Where(s => s != null));
});

app.MapGet("/packages/{name}/versions", (string name) =>
{
  lock (index)
    return Find(name) is PackageEntry p
      ? Results.Json(p.Shown().Select(v => new { number = v.Number, prerelease = v.Prerelease }))
      : Error(404, $"Package '{name}' not found");
});

app.MapGet("/packages/{name}/versions/{version}/download", (string name, string version) =>
{
  lock (index)
  {
    var v = Find(name)?.Versions.FirstOrDefault(x => x.Number == version);
    if (v == null)
      return Error(404, $"Version {version} of '{name}' not found");
    return Results.File(Path.Combine(data, "files", v.File), "application/zip", v.File);
  }
});

app.MapGet("/packages/{name}/owners", (HttpRequest request, string name) =>
{
  lock (index)
  {
    if (Caller(request) == null)
      return Error(401, "Invalid or missing token");
    if (Find(name) is not PackageEntry p)
      return Error(404, $"Package '{name}' not found");
    return Results.Json(p.Owners.Select(e => new { name = index.Users.GetValueOrDefault(e, e), email = e }));
  }
});

app.MapPut("/packages/{name}/owners/{email}", (HttpRequest request, string name, string email) =>
{
  lock (index)
  {
    if (Owned(request, name, out var package) is IResult error)
      return error;
    if (!package.Owners.Contains(email, StringComparer.OrdinalIgnoreCase))
      package.Owners.Add(email);
    Save();
    return Results.Json(new { name = index.Users.GetValueOrDefault(email, email), email });
  }
});

app.MapDelete("/packages/{name}/owners/{email}", (HttpRequest request, string name, string email) =>
{
  lock (index)
  {
    if (Owned(request, name, out var package) is IResult error)
      return error;
    if (package.Owners.RemoveAll(o => string.Equals(o, email, StringComparison.OrdinalIgnoreCase)) == 0)
      return Error(404, $"{email} is not an owner of '{package.Name}'");
    Save();
    return Results.Json(new { name = index.Users.GetValueOrDefault(email, email), email });
  }
});

app.MapPost("/packages/{name}/versions/{version}/yank", (HttpRequest request, string name, string version) => SetYanked(request, name, version, true));
app.MapPost("/packages/{name}/versions/{version}/unyank", (HttpRequest request, string name, string version) => SetYanked(request, name, version, false));

app.MapPost("/users/login", (HttpRequest request) =>
{
  lock (index)
  {
    if (Caller(request) is not User user)
      return Error(401, "Invalid or missing token");
    index.Users[user.Email] = user.Name ?? user.Email;
    Save();
    return Results.Json(new { name = index.Users[user.Email], email = user.Email });
  }
});

app.MapPost("/versions", async (HttpRequest request) =>
{
  if (Caller(request) is not User user)
    return Error(401, "Invalid or missing token");
  var upload = request.HasFormContentType ? (await request.ReadFormAsync()).Files["file"] : null;
  if (upload == null)
    return Error(400, "No package file in the request");
  var bytes = new MemoryStream();
  await upload.CopyToAsync(bytes);
  Dictionary<string, object> manifest;
  try
  {
    using var zip = new ZipArchive(new MemoryStream(bytes.ToArray()));
    using var reader = new StreamReader(zip.GetEntry("manifest.yml")!.Open());
    manifest = new DeserializerBuilder().Build().Deserialize<Dictionary<string, object>>(reader);
  }
  catch (Exception)
  {
    return Error(400, "The package has no readable manifest.yml");
  }
  var name = manifest.GetValueOrDefault("name")?.ToString();
  var number = manifest.GetValueOrDefault("version")?.ToString();
  if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(number))
    return Error(400, "The manifest has no name or version");
  lock (index)
  {
    var package = Find(name);
    if (package == null)
      index.Packages.Add(package = new PackageEntry { Name = name, Owners = { user.Email } });
    else if (!package.Owners.Contains(user.Email, StringComparer.OrdinalIgnoreCase))
      return Error(403, $"You are not an owner of '{package.Name}'");
    if (package.Versions.Any(v => v.Number == number))
      return Error(409, $"{package.Name} ({number}) already exists");
    package.Description = manifest.GetValueOrDefault("description")?.ToString();
    var file = Path.GetFileName(upload.FileName);
    Directory.CreateDirectory(Path.Combine(data, "files"));
    File.WriteAllBytes(Path.Combine(data, "files", file), bytes.ToArray());
    package.Versions.Add(new VersionEntry { Number = number, Prerelease = number.Contains('-'), File = file });
    index.Users.TryAdd(user.Email, user.Name ?? user.Email);
    Save();
    return Results.Json(new { number, prerelease = number.Contains('-') });
  }
});

app.Run();

class User
{
  public string? Name { get; set; }
  public string? Email { get; set; }
}

class Index
{
  public List<PackageEntry> Packages { get; set; } = new();
  public Dictionary<string, string> Users { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

class PackageEntry
{
  public string Name { get; set; } = "";
  public string? Description { get; set; }
  public List<string> Owners { get; set; } = new();
  public List<VersionEntry> Versions { get; set; } = new();

  /// <summary>The versions that are not yanked, latest first.</summary>
  public IEnumerable<VersionEntry> Shown() => Versions.Where(v => !v.Yanked).OrderByDescending(v => v.Key());
}

class VersionEntry
{
  public string Number { get; set; } = "";
  public bool Prerelease { get; set; }
  public bool Yanked { get; set; }
  public string File { get; set; } = "";

  /// <summary>Orders by the numeric parts, a release after its prereleases, then the label.</summary>
  public string Key()
  {
    var dash = Number.IndexOf('-');
    var core = (dash < 0 ? Number : Number.Substring(0, dash)).Split('+')[0];
    var parts = core.Split('.').Select(p => int.TryParse(p, out var n) ? n.ToString("D9") : p);
    return string.Join(".", parts.Concat(Enumerable.Repeat("000000000", 4 - parts.Count())))
      + (dash < 0 ? "~" : "-" + Number.Substring(dash + 1));
  }
}
