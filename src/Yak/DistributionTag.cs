using System.Text.RegularExpressions;
using Yak.Inspectors;

namespace Yak
{
  /// <summary>The platform a package runs on: 'win', 'mac' or 'any'.</summary>
  public sealed class Platform
  {
    public static readonly Platform Any = new Platform("any");
    public static readonly Platform Windows = new Platform("win");
    public static readonly Platform Mac = new Platform("mac");

    readonly string _name;

    Platform(string name) { _name = name; }

    public static bool TryParse(string value, out Platform platform)
    {
      platform = new[] { Any, Windows, Mac }.FirstOrDefault(p => p._name.Equals(value?.Trim(), StringComparison.OrdinalIgnoreCase));
      return platform != null;
    }

    public static Platform Parse(string value) =>
      TryParse(value, out var platform) ? platform : throw new ArgumentException($"Unknown platform '{value}': use 'win', 'mac' or 'any'");

    public override string ToString() => _name;
  }

  /// <summary>
  /// The platform and minimum host version of a package, as its file name carries them: the
  /// "mac-rh9" of marmoset-3.2.1-mac-rh9.yak, "rh8_5" for 8.5 and "any" for no version.
  /// </summary>
  public class DistributionTag
  {
    public DistributionTag(Platform platform, System.Version rhinoVersion)
    {
      Platform = platform;
      RhinoVersion = rhinoVersion;
    }

    public static DistributionTag Any => new DistributionTag(Platform.Any, null);

    public Platform Platform { get; set; }

    /// <summary>Major and minor version of the host; null for any.</summary>
    public System.Version RhinoVersion { get; set; }

    public static DistributionTag FromInspectionInfo(InspectionInfo info) =>
      new DistributionTag(info.Platform ?? Platform.Any, info.RhinoVersion);

    /// <summary>Reads 'any' (a null version), '8' or '8.5'.</summary>
    public static bool TryParseRhinoVersion(string value, out System.Version version)
    {
      version = null;
      if (value?.Trim().Equals("any", StringComparison.OrdinalIgnoreCase) == true)
        return true;
      var m = Regex.Match(value ?? "", @"^\s*(\d+)(?:\.(\d+))?\s*$");
      if (!m.Success || !int.TryParse(m.Groups[1].Value, out int major))
        return false;
      version = new System.Version(major, m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0);
      return true;
    }

    public override string ToString()
    {
      if (RhinoVersion == null)
        return $"{Platform}-any";
      var minor = RhinoVersion.Minor > 0 ? $"_{RhinoVersion.Minor}" : "";
      return $"{Platform}-rh{RhinoVersion.Major}{minor}";
    }
  }

  /// <summary>The distribution tag read back from a package file name.</summary>
  public class Distribution
  {
    static readonly Regex _pattern = new Regex(@"-(any|win|mac)-(?:any|rh(\d+)(?:_(\d+))?)\.yak$", RegexOptions.IgnoreCase);

    public string PlatformString { get; private set; }

    /// <summary>'any', or the version such as '8' or '8.5'.</summary>
    public string RhinoVersionString { get; private set; }

    /// <summary>A name without a tag is taken as any platform and any version.</summary>
    public static Distribution FromFilename(string filename)
    {
      var m = _pattern.Match(filename);
      if (!m.Success)
        return new Distribution { PlatformString = "any", RhinoVersionString = "any" };
      var version = !m.Groups[2].Success ? "any" : m.Groups[3].Success ? $"{m.Groups[2].Value}.{m.Groups[3].Value}" : m.Groups[2].Value;
      return new Distribution { PlatformString = m.Groups[1].Value.ToLowerInvariant(), RhinoVersionString = version };
    }
  }
}
