/*
 * Marks a published package version as yanked on a repository. Execute parses the package, the
 * version and an optional --source URL, returning 1 for a malformed URL. It then waits on Yank,
 * which authenticates with the cached token and calls the version API.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using DocoptNet;
using Yak;

namespace Yak.Cli.Commands
{
  [ExcludeFromCodeCoverage]
  class YankCommand : ICommand
  {
    readonly string usage =
$@"Usage: yak yank [--source=URL] <package> <version>

    -h, --help
    -s, --source URL  Package repository location [default: {YakClient.YakApiUrl}].
";

    public string Name => "yank";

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
          // The user's --source replaces the default repository URL; a malformed value is reported
          // and ends the command with 1.
          source = new Uri(arguments["--source"].Value as string);
        }
        catch (UriFormatException e)
        {
          Console.Error.WriteLine(e.Message);
          return 1;
        }
      }
      return Yank(package, version, source).Result;
    }

    /// <summary>
    /// Returns 0 only after the API accepts the yank; a missing token or an ApiException returns 1
    /// after writing to stderr.
    /// </summary>
    async System.Threading.Tasks.Task<int> Yank(string name, string version, Uri source)
    {
      var client = new YakClient(Program._cli_product_info, source);
      client.Log = Log.Write;

      var token = Helpers.GetToken();
      if (token is null)
      {
        Console.Error.WriteLine("There was an error retrieving your cached token. Please `yak login` again.");
        return 1;
      }

      client.Credentials = new Credentials(token);

      try
      {
        await client.Version.Yank(name, version);
      }
      catch (ApiException e)
      {
        Console.Error.WriteLine(e.Message);
        return 1;
      }

      Console.WriteLine($"Successfully yanked {name} ({version})");

      return 0;
    }
  }
}
