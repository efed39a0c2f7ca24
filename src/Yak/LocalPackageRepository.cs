using System.IO.Compression;
using System.Text.Json;

namespace Yak
{
  /// <summary>
  /// A folder of .yak files used as a package source. Each file's name and version come from the
  /// manifest.yml inside it, or from the folder's persistent cache when `yak cache` has built one.
  /// </summary>
  public class LocalPackageRepository : IPackageRepository
  {
    public const string CacheFileName = ".yak-cache.json";

    readonly string _path;

    public LocalPackageRepository(string path)
    {
      _path = path;
    }

    class Entry
    {
      public string File { get; set; }
      public string Name { get; set; }
      public string Version { get; set; }
      public VersionNumber Number;
    }

    /// <summary>Indexes the .yak files of a folder into its cache file.</summary>
    public static void BuildPersistentCache(string path, Action<string> log)
    {
      var entries = new List<Entry>();
      foreach (var file in Directory.GetFiles(path, "*.yak").OrderBy(f => f, StringComparer.Ordinal))
      {
        var entry = ReadEntry(file);
        if (entry == null)
        {
          log?.Invoke($"Skipping {Path.GetFileName(file)}: no readable manifest.yml");
          continue;
        }
        log?.Invoke($"Adding {entry.Name} ({entry.Version}) from {entry.File}");
        entries.Add(entry);
      }
      var cache = Path.Combine(path, CacheFileName);
      File.WriteAllText(cache, JsonSerializer.Serialize(entries));
      log?.Invoke($"Cached {entries.Count} package file(s) in {cache}");
    }

    static Entry ReadEntry(string file)
    {
      try
      {
        using (var zip = ZipFile.OpenRead(file))
        {
          var manifest_entry = zip.GetEntry("manifest.yml");
          if (manifest_entry == null)
            return null;
          using (var stream = manifest_entry.Open())
          {
            var manifest = Manifest.FromStream(stream);
            return new Entry { File = Path.GetFileName(file), Name = manifest.Name, Version = manifest.Version };
          }
        }
      }
      catch (Exception e) when (e is InvalidDataException || e is IOException)
      {
        return null;
      }
    }

    List<Entry> ReadEntries()
    {
      if (!Directory.Exists(_path))
        throw new DirectoryNotFoundException($"Could not find the package folder '{Path.GetFullPath(_path)}'");

      var cache_path = Path.Combine(_path, CacheFileName);
      var cached = File.Exists(cache_path)
        ? JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(cache_path))
        : new List<Entry>();

      var entries = new List<Entry>();
      foreach (var file in Directory.GetFiles(_path, "*.yak"))
      {
        var name = Path.GetFileName(file);
        var entry = cached.FirstOrDefault(e => e.File == name) ?? ReadEntry(file);
        if (entry == null || !VersionNumber.TryParse(entry.Version, out entry.Number))
          continue;
        entries.Add(entry);
      }
      return entries;
    }

    static Package ToPackage(IEnumerable<Entry> entries)
    {
      var numbers = entries.Select(e => e.Number).Distinct(new NumberComparer()).OrderByDescending(n => n).ToList();
      var latest = numbers.FirstOrDefault(n => !n.IsPrerelease) ?? numbers.First();
      return new Package { Name = entries.First().Name, Version = latest.ToString(), _version_numbers = numbers };
    }

    class NumberComparer : IEqualityComparer<VersionNumber>
    {
      public bool Equals(VersionNumber a, VersionNumber b) => a.CompareTo(b) == 0;
      public int GetHashCode(VersionNumber n) => n.ToNormalisedString().GetHashCode();
    }

    IEnumerable<IGrouping<string, Entry>> Packages() =>
      ReadEntries().GroupBy(e => e.Name, StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase);

    public Task<Package[]> GetPackages() => Task.FromResult(Packages().Select(ToPackage).ToArray());

    public Task<Package[]> Search(string query) =>
      Task.FromResult(Packages().Where(g => g.Key.Contains(query ?? "", StringComparison.OrdinalIgnoreCase)).Select(ToPackage).ToArray());

    public Task<Package> GetPackage(string name)
    {
      var group = Packages().FirstOrDefault(g => g.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
      if (group == null)
        throw new YakException($"Package '{name}' not found in {_path}");
      return Task.FromResult(ToPackage(group));
    }

    public async Task<Version[]> GetVersions(string name)
    {
      var package = await GetPackage(name);
      return package._version_numbers.Select(n => new Version { Number = n.ToString(), Prerelease = n.IsPrerelease }).ToArray();
    }

    public Task<string> Download(string name, string version, IProgress<double> progress)
    {
      var entry = ReadEntries().FirstOrDefault(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
        && (e.Version == version || (VersionNumber.TryParse(version, out VersionNumber n) && n.CompareTo(e.Number) == 0)));
      if (entry == null)
        throw new YakException($"Package '{name}' ({version}) not found in {_path}");
      var path = PackageRepositoryFactory.NewDownloadPath(entry.File);
      File.Copy(Path.Combine(_path, entry.File), path);
      progress?.Report(1);
      return Task.FromResult(path);
    }
  }
}
