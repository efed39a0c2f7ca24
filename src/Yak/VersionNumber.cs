using System.Text.RegularExpressions;

namespace Yak
{
  /// <summary>
  /// A package version: Semantic Versioning 2.0.0, or System.Version's
  /// major.minor.build.revision. Missing parts are taken as zero, so "0.1-pre" reads as
  /// "0.1.0-pre".
  /// </summary>
  public class VersionNumber : IComparable<VersionNumber>
  {
    static readonly Regex _pattern = new Regex(
      @"^(\d+)(?:\.(\d+))?(?:\.(\d+))?(?:\.(\d+))?(?:-([0-9A-Za-z\-]+(?:\.[0-9A-Za-z\-]+)*))?(?:\+([0-9A-Za-z\-]+(?:\.[0-9A-Za-z\-]+)*))?$");

    readonly string _original;

    VersionNumber(string original) { _original = original; }

    public int Major { get; private set; }
    public int Minor { get; private set; }
    public int Patch { get; private set; }
    /// <summary>The fourth part of a System.Version, or -1 when there is none.</summary>
    public int Revision { get; private set; } = -1;
    public string Prerelease { get; private set; }
    /// <summary>The build metadata after '+', the package suffix.</summary>
    public string Metadata { get; private set; }

    public bool IsPrerelease => !string.IsNullOrEmpty(Prerelease);

    public static bool TryParse(string input, out VersionNumber version)
    {
      version = null;
      var m = _pattern.Match(input?.Trim() ?? "");
      if (!m.Success)
        return false;
      try
      {
        version = new VersionNumber(input.Trim())
        {
          Major = int.Parse(m.Groups[1].Value),
          Minor = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0,
          Patch = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0,
          Revision = m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : -1,
          Prerelease = m.Groups[5].Success ? m.Groups[5].Value : null,
          Metadata = m.Groups[6].Success ? m.Groups[6].Value : null,
        };
      }
      catch (OverflowException)
      {
        return false;
      }
      return true;
    }

    /// <summary>
    /// Gives the normalised version string, without the package suffix when ignorePkgSuffix is
    /// set; on failure, the input as it was.
    /// </summary>
    public static bool TryParse(string input, out string version, bool ignorePkgSuffix = false)
    {
      if (!TryParse(input, out VersionNumber number))
      {
        version = input;
        return false;
      }
      version = number.ToNormalisedString();
      if (!ignorePkgSuffix && number.Metadata != null)
        version += "+" + number.Metadata;
      return true;
    }

    /// <summary>major.minor.patch[.revision][-prerelease], without build metadata.</summary>
    public string ToNormalisedString()
    {
      var s = $"{Major}.{Minor}.{Patch}";
      if (Revision > 0)
        s += "." + Revision;
      if (IsPrerelease)
        s += "-" + Prerelease;
      return s;
    }

    public override string ToString() => _original;

    /// <summary>SemVer precedence: a prerelease sorts before its release; metadata is ignored.</summary>
    public int CompareTo(VersionNumber other)
    {
      var c = Major.CompareTo(other.Major);
      if (c == 0) c = Minor.CompareTo(other.Minor);
      if (c == 0) c = Patch.CompareTo(other.Patch);
      if (c == 0) c = Math.Max(Revision, 0).CompareTo(Math.Max(other.Revision, 0));
      if (c != 0 || IsPrerelease == other.IsPrerelease)
        return c != 0 || !IsPrerelease ? c : ComparePrerelease(Prerelease, other.Prerelease);
      return IsPrerelease ? -1 : 1;
    }

    static int ComparePrerelease(string a, string b)
    {
      var x = a.Split('.');
      var y = b.Split('.');
      for (int i = 0; i < Math.Min(x.Length, y.Length); i++)
      {
        bool xn = int.TryParse(x[i], out int xi), yn = int.TryParse(y[i], out int yi);
        int c = xn && yn ? xi.CompareTo(yi) : xn ? -1 : yn ? 1 : string.CompareOrdinal(x[i], y[i]);
        if (c != 0)
          return c;
      }
      return x.Length.CompareTo(y.Length);
    }
  }
}
