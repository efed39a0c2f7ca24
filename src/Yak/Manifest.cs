using System.Text.RegularExpressions;
using YamlDotNet.Core;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Yak
{
  /// <summary>
  /// The package manifest, manifest.yml: what a package is, read and written as YAML.
  /// </summary>
  public class Manifest
  {
    public string Name { get; set; }
    public string Version { get; set; }
    public List<string> Authors { get; set; }
    public string Description { get; set; }
    public string License { get; set; }
    public string Url { get; set; }
    public List<string> Keywords { get; set; }
    public string Platform { get; set; }

    /// <summary>Deprecated: a single author, replaced by <see cref="Authors"/>.</summary>
    public string Author { get; set; }

    /// <summary>What <see cref="IsValid"/> found wrong, one line per problem.</summary>
    [YamlIgnore]
    public List<string> Messages { get; } = new List<string>();

    static readonly Regex _name_pattern = new Regex(@"^[A-Za-z0-9][A-Za-z0-9_\-\.]*$");

    public bool IsValid()
    {
      Messages.Clear();
      if (string.IsNullOrEmpty(Name))
        Messages.Add("name: required");
      else if (!_name_pattern.IsMatch(Name))
        Messages.Add($"name: '{Name}' may only hold letters, digits, '-', '_' and '.'");
      if (string.IsNullOrEmpty(Version))
        Messages.Add("version: required");
      else if (!VersionNumber.TryParse(Version, out VersionNumber _))
        Messages.Add($"version: '{Version}' is not a valid version number");
      if (Authors == null || Authors.Count == 0 || Authors.Any(string.IsNullOrWhiteSpace))
        Messages.Add("authors: at least one author is required");
      if (string.IsNullOrEmpty(Description))
        Messages.Add("description: required");
      if (!string.IsNullOrEmpty(Url) && !Uri.TryCreate(Url, UriKind.Absolute, out _))
        Messages.Add($"url: '{Url}' is not an absolute URL");
      if (Platform != null && !Yak.Platform.TryParse(Platform, out _))
        Messages.Add($"platform: '{Platform}' is not one of 'win', 'mac' or 'any'");
      return Messages.Count == 0;
    }

    /// <summary>
    /// Turns deprecated fields into current ones; true when anything changed.
    /// </summary>
    public bool Upgrade()
    {
      if (Author == null)
        return false;
      Authors ??= new List<string>();
      if (!Authors.Contains(Author))
        Authors.Insert(0, Author);
      Author = null;
      return true;
    }

    public static Manifest FromFile(string path)
    {
      if (!File.Exists(path))
        throw new FileNotFoundException($"Could not find {Path.GetFileName(path)} in {Path.GetDirectoryName(path)}", path);
      using (var stream = File.OpenRead(path))
        return FromStream(stream);
    }

    public static Manifest FromStream(Stream stream)
    {
      var deserializer = new DeserializerBuilder()
        .WithNamingConvention(UnderscoredNamingConvention.Instance)
        .IgnoreUnmatchedProperties()
        .Build();
      try
      {
        using (var reader = new StreamReader(stream))
          return deserializer.Deserialize<Manifest>(reader) ?? throw new InvalidDataException("The manifest is empty");
      }
      catch (YamlException e)
      {
        throw new InvalidDataException($"Could not read the manifest: {e.Message} ({e.InnerException?.Message})", e);
      }
    }

    public void WriteYaml(string path)
    {
      File.WriteAllText(path, ToString());
    }

    public override string ToString()
    {
      return new SerializerBuilder()
        .WithNamingConvention(UnderscoredNamingConvention.Instance)
        .ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull)
        .Build()
        .Serialize(this)
        .TrimEnd();
    }
  }
}
