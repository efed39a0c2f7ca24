/*
 * Lists, adds or removes the owners of a published package. Execute parses one of three verb
 * forms, resolves the repository URL from --source, then dispatches to the matching async method
 * and waits on its result. Each action builds an authenticated client through CreateClient, which
 * returns null when no cached token exists. Each action also writes any ApiException message to
 * stderr and returns exit code 1.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using DocoptNet;

namespace Yak.Cli.Commands
{
  [ExcludeFromCodeCoverage]
  class OwnerCommand : ICommand
  {
    readonly string usage =
$@"Usage:
    yak owner add [--source=URL] <package> <email>
    yak owner remove [--source=URL] <package> <email>
    yak owner list [--source=URL] <package>
    
Options:
    -h, --help
    -s, --source URL  Package repository location [default: {YakClient.YakApiUrl}].
";

    public string Name => "owner";

    public int Execute(string[] args)
    {
      var arguments = new Docopt().Apply(usage, args, version: null, exit: true);
      var package = arguments["<package>"].ToString();
      // Only the add and remove forms take an email, so it stays null for list.
      string email = null;
      if (arguments["<email>"] != null)
        email = arguments["<email>"].ToString();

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

      // The usage patterns allow one verb per invocation, so at most one of these branches runs.
      if (arguments["list"].IsTrue)
        return GetOwners(package, source).Result;
      if (arguments["add"].IsTrue)
        return AddOwner(package, email, source).Result;
      if (arguments["remove"].IsTrue)
        return RemoveOwner(package, email, source).Result;

      return 0;
    }

    async System.Threading.Tasks.Task<int> GetOwners(string name, Uri source)
    {
      var yak = CreateClient(source);
      if (yak is null)
        return 1;

      User[] owners;
      try
      {
        owners = await yak.Package.GetOwners(name);
      }
      catch (ApiException e)
      {
        Console.Error.WriteLine(e.Message);
        return 1;
      }

      foreach (var owner in owners)
      {
        // Owners with an email print as the name followed by the email in angle brackets; others
        // print the name alone.
        var email = owner.Email != null ? $" <{owner.Email}>" : "";
        Console.WriteLine($"{owner.Name}{email}");
      }

      return 0;
    }

    async System.Threading.Tasks.Task<int> AddOwner(string name, string email, Uri source)
    {
      var yak = CreateClient(source);
      if (yak is null)
        return 1;

      try
      {
        await yak.Package.AddOwner(name, email);
      }
      catch (ApiException e)
      {
        Console.Error.WriteLine(e.Message);
        return 1;
      }

      Console.WriteLine("Successfully added " + email);
      return 0;
    }

    async System.Threading.Tasks.Task<int> RemoveOwner(string name, string email, Uri source)
    {
      var yak = CreateClient(source);
      if (yak is null)
        return 1;

      try
      {
        await yak.Package.RemoveOwner(name, email);
      }
      catch (ApiException e)
      {
        Console.Error.WriteLine(e.Message);
        return 1;
      }

      Console.WriteLine("Successfully removed " + email);
      return 0;
    }

    /// <summary>
    /// Shared setup for the three actions: attaches logging, then credentials from the cached
    /// token. A null return tells the caller to exit with 1, since the message has already been
    /// written to stderr.
    /// </summary>
    private YakClient CreateClient(Uri source)
    {
      var client = new YakClient(Program._cli_product_info, source);
      client.Log = Log.Write;

      var token = Helpers.GetToken();
      if (token is null)
      {
        Console.Error.WriteLine("There was an error retrieving your cached token. Please `yak login` again.");
        return null;
      }
      client.Credentials = new Credentials(token);

      return client;
    }
  }
}
