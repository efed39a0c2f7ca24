/*
 * Reaches packages either through the server's HTTP API or, for any other source, through
 * LocalPackageRepository, as PackageRepositoryFactory.Create decides from the source string. Every
 * remote call goes through Request, which adds a bearer token when Credentials is set and turns
 * both unreachable servers and non-success statuses into ApiException. Send then reads the JSON
 * body into the wanted type and disposes the response. Download instead streams the body into a
 * file in a fresh temporary folder from NewDownloadPath, reporting progress as a fraction when the
 * length is known.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Yak
{
  /// <summary>A source of packages: a package server or a local folder of .yak files.</summary>
  public interface IPackageRepository
  {
    Task<Package> GetPackage(string name);
    Task<Package[]> GetPackages();
    Task<Package[]> Search(string query);
    /// <summary>Latest first.</summary>
    Task<Version[]> GetVersions(string name);
    /// <summary>Saves the package file in a new temporary folder and returns its path.</summary>
    Task<string> Download(string name, string version, IProgress<double> progress);
  }

  public static class PackageRepositoryFactory
  {
    /// <summary>An http(s) URL gives the server at that URL, anything else a local folder.</summary>
    public static IPackageRepository Create(string source, ProductHeaderValue productInfo)
    {
      // A relative path fails TryCreate, and a rooted Windows path such as C:\packages parses as a
      // file: URI, so both fall through to the local folder.
      if (Uri.TryCreate(source, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        return new RemotePackageRepository(uri, productInfo);
      return new LocalPackageRepository(source);
    }

    internal static string NewDownloadPath(string filename)
    {
      // Each call gets its own GUID-named folder, so two downloads with the same file name never
      // land on the same path; the "N" format gives 32 hex digits without hyphens.
      var folder = Path.Combine(Path.GetTempPath(), "yak-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(folder);
      return Path.Combine(folder, filename);
    }
  }

  /// <summary>The package server's HTTP API.</summary>
  public class RemotePackageRepository : IPackageRepository
  {
    static readonly JsonSerializerOptions _json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
    readonly HttpClient _http;

    public RemotePackageRepository(Uri source, ProductHeaderValue productInfo)
    {
      _http = new HttpClient { BaseAddress = source.AbsoluteUri.EndsWith("/") ? source : new Uri(source.AbsoluteUri + "/") };
      if (productInfo != null)
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(productInfo.ToString());
    }

    public Credentials Credentials { get; set; }

    /// <summary>
    /// Each name, version, email and query is escaped as one data segment, so "a b/c" is sent as
    /// "a%20b%2Fc" and cannot add path segments.
    /// </summary>
    public Task<Package> GetPackage(string name) => Send<Package>(HttpMethod.Get, $"packages/{Escape(name)}");
    public Task<Package[]> GetPackages() => Send<Package[]>(HttpMethod.Get, "packages");
    public Task<Package[]> Search(string query) => Send<Package[]>(HttpMethod.Get, $"search?q={Escape(query)}");
    public Task<Version[]> GetVersions(string name) => Send<Version[]>(HttpMethod.Get, $"packages/{Escape(name)}/versions");
    public Task<User[]> GetOwners(string name) => Send<User[]>(HttpMethod.Get, $"packages/{Escape(name)}/owners");
    public Task AddOwner(string name, string email) => Send<User>(HttpMethod.Put, $"packages/{Escape(name)}/owners/{Escape(email)}");
    public Task RemoveOwner(string name, string email) => Send<User>(HttpMethod.Delete, $"packages/{Escape(name)}/owners/{Escape(email)}");
    public Task Yank(string name, string version) => Send<Version>(HttpMethod.Post, $"packages/{Escape(name)}/versions/{Escape(version)}/yank");
    public Task Unyank(string name, string version) => Send<Version>(HttpMethod.Post, $"packages/{Escape(name)}/versions/{Escape(version)}/unyank");

    /// <summary>Registers the signed-in user with the server.</summary>
    public Task<User> LogIn() => Send<User>(HttpMethod.Post, "users/login");

    public async Task Push(string filename, IProgress<double> progress)
    {
      // The file must stay open until Send returns, because the StreamContent reads from it while
      // the request is sent.
      using (var file = File.OpenRead(filename))
      {
        var content = new MultipartFormDataContent();
        content.Add(new StreamContent(file), "file", Path.GetFileName(filename));
        await Send<Version>(HttpMethod.Post, "versions", content);
      }
      // Progress is not reported during the upload; it jumps to 1 only after the server has
      // accepted the file.
      progress?.Report(1);
    }

    public async Task<string> Download(string name, string version, IProgress<double> progress)
    {
      // ResponseHeadersRead returns as soon as the headers arrive, so the body is copied as a
      // stream instead of being buffered whole in memory.
      using (var response = await Request(HttpMethod.Get, $"packages/{Escape(name)}/versions/{Escape(version)}/download", null, HttpCompletionOption.ResponseHeadersRead))
      {
        // The encoded FileNameStar is tried first, then the plain FileName with its quotes
        // removed, then "<name>-<version>.yak"; Path.GetFileName drops any directory part the
        // server sends.
        var filename = Path.GetFileName(response.Content.Headers.ContentDisposition?.FileNameStar
          ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"') ?? $"{name}-{version}.yak");
        var path = PackageRepositoryFactory.NewDownloadPath(filename);
        var length = response.Content.Headers.ContentLength;
        using (var input = await response.Content.ReadAsStreamAsync())
        using (var output = File.Create(path))
        {
          var buffer = new byte[81920];
          int read;
          while ((read = await input.ReadAsync(buffer, 0, buffer.Length)) > 0)
          {
            await output.WriteAsync(buffer, 0, read);
            // With no Content-Length, length is null and the lifted comparison is false, so
            // nothing is reported; a length of 0 is skipped the same way. Example: 40960 of 81920
            // bytes written reports 0.5.
            if (length > 0)
              progress?.Report((double)output.Length / length.Value);
          }
        }
        return path;
      }
    }

    /// <summary>
    /// Uri.EscapeDataString throws on null, so null is sent as an empty segment instead.
    /// </summary>
    static string Escape(string value) => Uri.EscapeDataString(value ?? "");

    async Task<T> Send<T>(HttpMethod method, string path, HttpContent content = null)
    {
      // The response is disposed once the body has been read, on success and on a JSON error
      // alike.
      using (var response = await Request(method, path, content, HttpCompletionOption.ResponseContentRead))
        return await response.Content.ReadFromJsonAsync<T>(_json);
    }

    async Task<HttpResponseMessage> Request(HttpMethod method, string path, HttpContent content, HttpCompletionOption completion)
    {
      // The relative path is resolved against the HttpClient's BaseAddress.
      var request = new HttpRequestMessage(method, path) { Content = content };
      if (Credentials != null)
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Credentials.Token);
      HttpResponseMessage response;
      try
      {
        response = await _http.SendAsync(request, completion);
      }
      catch (HttpRequestException e)
      {
        // A status code of 0 marks that no response was received at all.
        throw new ApiException(0, $"Could not reach {_http.BaseAddress}: {e.Message}");
      }
      if (response.IsSuccessStatusCode)
        return response;
      string message;
      try
      {
        // The error body is expected to be JSON with a string "message" property; if it is not
        // JSON, lacks the property or holds another type, the message falls back to the status
        // line, such as "404 Not Found".
        message = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("message").GetString();
      }
      catch (Exception)
      {
        message = $"{(int)response.StatusCode} {response.ReasonPhrase}";
      }
      response.Dispose();
      throw new ApiException((int)response.StatusCode, message);
    }
  }
}
