/*
 * Signs the user in through a browser OAuth flow and, outside CI mode, registers them with the
 * package repository. Execute parses the options, builds the authorization URL from the requested
 * scopes, opens it in the default browser and blocks on Listener until it reports success or
 * failure. In CI mode it stops there. Otherwise RegisterUser reads the token back through
 * Helpers.GetToken and calls LogIn on the chosen source. The result is 0 on success and 1 on any
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using DocoptNet;

namespace Yak.Cli.Commands
{
  [ExcludeFromCodeCoverage]
  class LoginCommand : ICommand
  {
    readonly string usage =
$@"Usage: yak login [options]

Options:
    --ci              Generate a non-expiring API key and display it
    --with-groups
    -s, --source URL  Package repository location [default: {YakClient.YakApiUrl}].
    -h, --help        Get help (equivalent to `yak help login`)
";

    public LoginCommand()
    {
    }

    public string Name => "login";

    public int Execute(string[] args)
    {
      // With exit: true, Docopt deals with --help and malformed arguments itself instead of
      // handing them back here.
      var arguments = new Docopt().Apply(usage, args, version: null, exit: true);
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

      // The base scopes are always requested and the flags append to them, so --ci --with-groups
      // puts "profile+openid+email+noexpire+groups" into the URL.
      var scopes = new List<string>
      {
        "profile",
        "openid",
        "email",
      };

      var is_ci = arguments["--ci"].IsTrue;
      if (is_ci)
        scopes.Add("noexpire");

      if (arguments["--with-groups"].IsTrue)
        scopes.Add("groups");

      string url =
        $"https://accounts.rhino3d.com/oauth2/auth?" +
        $"response_type=id_token+token&" +
        $"client_id=YOUR_CLIENT_ID&" +
        $"redirect_uri=http://localhost:5123/&" +
        $"scope={string.Join("+", scopes)}&" +
        $"state={Listener._state}";

      Console.WriteLine("Your browser has been opened to visit:\n\n" + url + "\n");

      // launch url
      Process.Start(new ProcessStartInfo(url)
      {
        UseShellExecute = true,
      });

      // Blocks on the listener's task; the second argument is false only in CI mode. A false
      // result ends the command with 1.
      if (!Listener.Listen(300000, !is_ci).Result)
        return 1;

      // In CI mode the command succeeds without contacting the repository; otherwise it waits on
      // registration and uses its exit code.
      return is_ci ? 0 : RegisterUser(source).Result;
    }

    async System.Threading.Tasks.Task<int> RegisterUser(Uri source)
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

      User user;
      try
      {
        user = await client.LogIn();
      }
      catch (ApiException e)
      {
        Log.Error(e.Message);
        return 1;
      }

      if (user == null)
      {
        Log.Error("Something went wrong during user registration.");
        return 1;
      }

      Console.Write("Logged in as ");
      try
      {
        // ResetColor also runs in finally, so an exception while writing cannot leave the console
        // colour changed.
        Console.ForegroundColor = ConsoleColor.DarkGreen;
        Console.Write(user.Email);
        Console.ResetColor();
        Console.WriteLine($" on {source}.");
      }
      finally
      {
        Console.ResetColor();
      }

      return 0;
    }
  }
}
