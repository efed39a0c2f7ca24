/*
 * Restores a previously yanked package version on a repository. Execute parses the package, the
 * version and an optional --source URL, rejecting a malformed URL with exit code 1. It then waits
 * on Unyank, which needs a cached token before it calls the version API.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using DocoptNet;

namespace Yak.Cli.Commands
{
  [ExcludeFromCodeCoverage]
  class UnyankCommand : ICommand
  {
    readonly string usage =
$@"Usage: yak unyank [--source=URL] <package> <version>

    -h, --help
    -s, --source URL  Package repository location [default: {YakClient.YakApiUrl}].
";

    public string Name => "unyank";

    public int Execute(string[] args)
    {
      var arguments = new Docopt().Apply(usage, args, version: null, exit: true);
      string package = arguments["<package>"].ToString();
      string version = arguments["<version>"].ToString();

      Uri source = YakClient.YakApiUrl;
      if (arguments["--source"] != null)
      {
        try
        {
          source = new Uri(arguments["--source"].Value as string);
        }
        catch (UriFormatException e)
        {
          Console.Error.WriteLine(e.Message);
          return 1;
        }
      }
      // Blocks on the async call; its integer result becomes this command's exit code.
      return Unyank(package, version, source).Result;
    }

    /// <summary>
    /// Restores one yanked version; returns 0 only when the API call succeeds.
    /// </summary>
    async System.Threading.Tasks.Task<int> Unyank(string name, string version, Uri source)
    {
      var client = new YakClient(Program._cli_product_info, source);
      client.Log = Log.Write;

      // With no cached token, no request is made and the user is told to log in again.
      var token = Helpers.GetToken();
      if (token is null)
      {
        Console.Error.WriteLine("There was an error retrieving your cached token. Please `yak login` again.");
        return 1;
      }

      client.Credentials = new Credentials(token);

      try
      {
        await client.Version.Unyank(name, version);
      }
      catch (ApiException e)
      {
        // API failures print their message to stderr and return 1, with no separate handling by
        // status code.
        Console.Error.WriteLine(e.Message);
        return 1;
      }

      Console.WriteLine($"Successfully unyanked {name} ({version})");

      return 0;
    }
  }
}
