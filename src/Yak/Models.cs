namespace Yak
{
  /// <summary>Names the program that talks to the server, sent as its User-Agent.</summary>
  public class ProductHeaderValue
  {
    public ProductHeaderValue(string name, string version = null)
    {
      Name = name;
      Version = version;
    }

    public string Name { get; }
    public string Version { get; }

    public override string ToString() => Version == null ? Name : $"{Name}/{Version}";
  }

  /// <summary>The token that the sign-in service issued.</summary>
  public class Credentials
  {
    public Credentials(string token) { Token = token; }
    public string Token { get; }
  }

  public class User
  {
    public string Name { get; set; }
    public string Email { get; set; }
  }

  public class Package
  {
    public string Name { get; set; }

    /// <summary>The latest version: the latest release, else the latest prerelease.</summary>
    public string Version { get; set; }

    /// <summary>All versions, latest first, where the source has them at hand; else null.</summary>
    public List<VersionNumber> _version_numbers;
  }

  public class Version
  {
    public string Number { get; set; }
    public bool Prerelease { get; set; }
  }

  /// <summary>A request that the server refused, with its status code and its message.</summary>
  public class ApiException : Exception
  {
    public ApiException(int statusCode, string message) : base(message) { StatusCode = statusCode; }
    public int StatusCode { get; }
  }

  public class YakException : Exception
  {
    public YakException(string message, Exception inner = null) : base(message, inner) { }
  }

  public class UninstallException : YakException
  {
    public UninstallException(string message, Exception inner = null) : base(message, inner) { }
  }
}
