/*
 * Implements the install command. Execute parses the arguments against the usage text, sends an
 * argument ending in ".yak" to InstallLocal as a file on disk, and sends any other argument to
 * Install as a package name to fetch from a repository. Install finds the latest version when none
 * is given, downloads it with a progress bar, installs it and then deletes the downloaded file.
 * Both paths print their progress and return 0 on success, or log the error and return 1.
 */
using System.Diagnostics.CodeAnalysis;
using Yak.Core;

/// Disable 'Missing XML comment for publicly visible type or member'
#pragma warning disable CS1591

namespace Yak.Cli.Commands
{
  [ExcludeFromCodeCoverage]
  class InstallCommand : ICommand
  {
    private readonly string usage =
$@"Usage:
    yak install [--source=URL] <package> [<version>]
    yak install [--all-users] <package>

Options:
    -h, --help
    -s, --source URL  Package repository location [default: {YakClient.YakApiUrl}].
";
    public string Name => "install";

    public int Execute(string[] args)
    {
      // With exit: true, Docopt ends the process itself for --help or for arguments that fit
      // neither usage line, so nothing below runs in those cases.
      var options = new DocoptNet.Docopt().Apply(usage, args, help: true, version: null, exit: true);
      var package = options["<package>"].ToString();

      // --all-users is read only on this path, and --source and <version> are read only on the
      // remote path.
      if (IsLocalPackage(package))
      {
        var allUsers = options["--all-users"].IsTrue;
        return InstallLocal(package, allUsers);
      }

      var version = options["<version>"]?.ToString();
      var source = options["--source"].ToString();

      // Blocks on the async install because Execute is synchronous.
      return Install(package, version, source).Result;
    }

    static async Task<int> Install(string name, string? version, string source)
    {
      var repo = PackageRepositoryFactory.Create(source, Program._cli_product_info);
      var yak = new YakClient(repo) { Log = Log.Write };

      Console.CancelKeyPress += (s, a) =>
      {
        Console.WriteLine();
      };

      try
      {
        // Without a version, the repository's latest package record supplies both the version and
        // the name that is printed and downloaded.
        if (string.IsNullOrEmpty(version))
        {
          var p = await yak.Package.Get(name);
          version = p.Version;
          name = p.Name;
        }

        string file_path;
        using (var progress = new ProgressBar())
        {
          Console.Write($"Downloading {name} ({version})... ");
          // version is not null here, because it was either given or set from the package record
          // above.
          file_path = await yak.Version.Download(name, version!, progress: progress);
        }

        Console.WriteLine();
        Console.WriteLine($"Downloaded {name} ({version})");
        Console.WriteLine($"Installing {name} ({version})...");

        yak.Install(file_path);

        Console.WriteLine($"Successfully installed {name} ({version})");

        // This runs only if Install returned without throwing.
        File.Delete(file_path);
      }
      catch (Exception ex) when (ex is ApiException || ex is IOException || ex is YakException)
      {
        // The blank line ends the "Downloading..." line, which is still open. Exceptions of other
        // types are not caught here and leave through .Result.
        Console.WriteLine();
        Log.Error(ex.Message);
        return 1;
      }

      return 0;
    }

    static bool IsLocalPackage(string path)
    {
      // For example, "foo.yak" is treated as a local file, while "foo" or "FOO.YAK" is treated as
      // a package name, because the match is case-sensitive.
      return !string.IsNullOrEmpty(path) && path.EndsWith(".yak");
    }

    static int InstallLocal(string path, bool allUsers = false)
    {
      if (!File.Exists(path))
      {
        Log.Error("File not found: " + path);
        return 1;
      }

      Console.WriteLine("Installing " + path + "...");

      var yak = new YakClient(Program._cli_product_info);
      // The folder must be switched before Install so that the package lands in the machine-wide
      // folder.
      if (allUsers)
        yak.PackageFolder = Folders.DefaultMachinePackageFolder;

      Manifest manifest;
      try
      {
        // Any failure here is logged and gives 1. The manifest fields below are read only after a
        // normal return.
        yak.Install(path, out manifest);
      }
      catch (Exception e)
      {
        Log.Error(e.Message);
        return 1;
      }

      var name = manifest.Name;
      var version = manifest.Version;

      Console.WriteLine($"Successfully installed {name} ({version})");

      return 0;
    }
  }
}
