/*
 * Removes one or more locally installed packages by name. Each name is matched case-insensitively
 * against the installed list to recover the exact name and version. If no entry matches but a
 * folder of that name exists under PackageFolder, the folder is removed with no version. Otherwise
 * the name is skipped silently.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using DocoptNet;

namespace Yak.Cli.Commands
{
  [ExcludeFromCodeCoverage]
  class UninstallCommand : ICommand
  {
    readonly string usage =
@"Usage: yak uninstall <package>...

    -h, --help
";

    public UninstallCommand() { }

    public string Name => "uninstall";

    public int Execute(string[] args)
    {
      var arguments = new Docopt().Apply(usage, args, version: null, exit: true);
      var candidates = arguments["<package>"].AsList;
      var yak = new YakClient(Program._cli_product_info);
      foreach (var item in candidates)
      {
        var name = item.ToString();
        var package = yak.List().FirstOrDefault(p => p.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));

        string number;
        if (package != null)
        {
          name = package.Name;
          number = package.Version;
        }
        else
        {
          if (!Directory.Exists(Path.Combine(yak.PackageFolder, name)))
            continue;

          number = null;
        }

        Console.WriteLine("Removing " + name);
        bool result = false;
        try
        {
          result = yak.Remove(name);
        }
        catch (UninstallException e)
        {
          Log.Error(e.Message);
          // An UninstallException stops the loop at once; packages removed earlier stay removed
          // and later ones are left untouched.
          return 1;
        }

        if (result)
          PrintStatusMessage(name, number);
      }

      return 0;
    }

    void PrintStatusMessage(string name, string number)
    {
      // With no version, as for a folder-only match, the message omits the parenthesised number.
      if (string.IsNullOrEmpty(number))
        Console.WriteLine("Successfully uninstalled " + name);
      else
        Console.WriteLine($"Successfully uninstalled {name} ({number})");
    }
  }
}
