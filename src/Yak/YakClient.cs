/*
 * Fronts one package source and one local install folder. Calls that any source can answer go to
 * the IPackageRepository given at construction, while server-only ones (credentials, login, push,
 * owners, yank) go through Remote, which throws YakException when the source is not a
 * RemotePackageRepository. Package and Version group those calls by subject and share the client's
 * repository. List, Install and Remove work only on the disk under PackageFolder, one folder per
 * package name with one folder per version inside it, and Log, when set, receives notes about
 * skipped or replaced folders.
 */
using System.IO.Compression;
using Yak.Core;

namespace Yak
{
  /// <summary>
  /// Talks to a package source (a server or a folder of .yak files) and manages the packages
  /// installed in a package folder, each under &lt;folder&gt;/&lt;name&gt;/&lt;version&gt;.
  /// </summary>
  public class YakClient
  {
    /// <summary>The default package server; runs and tests pass --source instead.</summary>
    public static Uri YakApiUrl { get; } = new Uri("https://yak.example.com/");

    readonly IPackageRepository _repository;

    public YakClient(ProductHeaderValue productInfo) : this(productInfo, YakApiUrl) { }

    public YakClient(ProductHeaderValue productInfo, Uri source) : this(new RemotePackageRepository(source, productInfo)) { }

    public YakClient(IPackageRepository repository)
    {
      _repository = repository;
      Package = new PackageEndpoint(this);
      Version = new VersionEndpoint(this);
    }

    public Action<string> Log { get; set; }

    /// <summary>
    /// Both reading and setting throw YakException when the source is not a package server.
    /// </summary>
    public Credentials Credentials
    {
      get => Remote.Credentials;
      set => Remote.Credentials = value;
    }

    /// <summary>
    /// List, Install and Remove read this on every call, so changing it takes effect at once.
    /// </summary>
    public string PackageFolder { get; set; } = Folders.DefaultUserPackageFolder;

    public PackageEndpoint Package { get; }

    public VersionEndpoint Version { get; }

    /// <summary>
    /// The cast is evaluated on every access, so the YakException is thrown only when a server-only
    /// member is actually used.
    /// </summary>
    RemotePackageRepository Remote =>
      _repository as RemotePackageRepository ?? throw new YakException("This needs a package server as its source");

    public Task<Package[]> Search(string query) => _repository.Search(query);

    /// <summary>Registers the signed-in user with the server and returns it.</summary>
    public Task<User> LogIn() => Remote.LogIn();

    /// <summary>The installed packages, one entry per installed version.</summary>
    public IEnumerable<Package> List()
    {
      // As an iterator, the method does nothing until it is enumerated; a missing folder then
      // yields an empty sequence instead of an error.
      if (!Directory.Exists(PackageFolder))
        yield break;

      // Only <folder>/<name>/<version>/manifest.yml files are found; sorting the paths ordinally
      // without case makes the order the same on every file system.
      foreach (var manifest_path in Directory.GetDirectories(PackageFolder).SelectMany(d => Directory.GetDirectories(d))
        .Select(d => Path.Combine(d, "manifest.yml")).Where(File.Exists).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
      {
        // Only an InvalidDataException skips a manifest; any other exception ends the enumeration
        // at that point.
        Manifest manifest;
        try
        {
          manifest = Manifest.FromFile(manifest_path);
        }
        catch (InvalidDataException e)
        {
          Log?.Invoke($"Skipping {manifest_path}: {e.Message}");
          continue;
        }
        // Name and version come from the manifest, not from the folder names.
        yield return new Package { Name = manifest.Name, Version = manifest.Version };
      }
    }

    public void Install(string path) => Install(path, out _);

    /// <summary>Unpacks a .yak file into &lt;PackageFolder&gt;/&lt;name&gt;/&lt;version&gt;.</summary>
    public void Install(string path, out Manifest manifest)
    {
      try
      {
        using (var zip = ZipFile.OpenRead(path))
        {
          // The manifest must sit at the root of the archive.
          var entry = zip.GetEntry("manifest.yml") ?? throw new YakException($"No manifest.yml found in {path}");
          using (var stream = entry.Open())
            manifest = Manifest.FromStream(stream);
          // Validation comes before the manifest's name and version are used to build the target
          // path.
          if (!manifest.IsValid())
            throw new YakException($"Invalid manifest.yml in {path}: " + string.Join("; ", manifest.Messages));

          var target = Path.Combine(PackageFolder, manifest.Name, manifest.Version);
          // An existing version folder is deleted first, because ZipFile.ExtractToDirectory throws
          // when a file it would write already exists.
          if (Directory.Exists(target))
          {
            Log?.Invoke($"Replacing the installed {manifest.Name} ({manifest.Version})");
            Directory.Delete(target, true);
          }
          // The whole archive, manifest.yml included, is extracted, which is what lets List find
          // this version later.
          zip.ExtractToDirectory(target);
        }
      }
      catch (InvalidDataException e)
      {
        // An InvalidDataException, such as ZipFile.OpenRead raises for a file that is not a zip
        // archive, becomes a YakException; other exceptions, like a missing file, pass through
        // unchanged.
        throw new YakException($"Could not read package {path}: {e.Message}", e);
      }
    }

    /// <summary>Deletes the package's folder; false when it is not installed.</summary>
    public bool Remove(string name)
    {
      // Every installed version of the package is removed together, since all of them live under
      // this one folder.
      var folder = Path.Combine(PackageFolder, name);
      if (!Directory.Exists(folder))
        return false;
      try
      {
        Directory.Delete(folder, true);
      }
      catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
      {
        // Only I/O and access errors become UninstallException; the delete may already have
        // removed part of the folder by then.
        throw new UninstallException($"Could not uninstall {name}: {e.Message}", e);
      }
      return true;
    }

    public class PackageEndpoint
    {
      readonly YakClient _client;

      internal PackageEndpoint(YakClient client) { _client = client; }

      public Task<Package> Get(string name) => _client._repository.GetPackage(name);

      public Task<Package[]> GetAll() => _client._repository.GetPackages();

      public Task Push(string filename, IProgress<double> progress) => _client.Remote.Push(filename, progress);

      public Task<User[]> GetOwners(string name) => _client.Remote.GetOwners(name);

      public Task AddOwner(string name, string email) => _client.Remote.AddOwner(name, email);

      public Task RemoveOwner(string name, string email) => _client.Remote.RemoveOwner(name, email);
    }

    public class VersionEndpoint
    {
      readonly YakClient _client;

      internal VersionEndpoint(YakClient client) { _client = client; }

      /// <summary>Latest first.</summary>
      public Task<Version[]> GetAll(string name) => _client._repository.GetVersions(name);

      /// <summary>Returns the path of the downloaded file.</summary>
      public Task<string> Download(string name, string version, IProgress<double> progress = null) =>
        _client._repository.Download(name, version, progress);

      public Task Yank(string name, string version) => _client.Remote.Yank(name, version);

      public Task Unyank(string name, string version) => _client.Remote.Unyank(name, version);
    }
  }
}
