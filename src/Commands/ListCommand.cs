/*
 * Implements the list command. After Docopt handles -h/--help, it prints the client's package
 * folder followed by one "name (version)" line for each package that List() returns, then returns
 * 0.
 */
using System.Diagnostics.CodeAnalysis;

/// Disable 'Missing XML comment for publicly visible type or member'
#pragma warning disable CS1591

namespace Yak.Cli.Commands
{
  using static Yak.Cli.Program;

  [ExcludeFromCodeCoverage]
  class ListCommand : ICommand
  {
    const string usage = "Usage: yak list [-h | --help]";

    public string Name => "list";

    public int Execute(string[] args)
    {
      new DocoptNet.Docopt().Apply(usage, args, help: true, version: null, exit: true);

      var yak = new YakClient(_cli_product_info);

      Console.WriteLine("Package directory: " + yak.PackageFolder + "\n");

      foreach (var p in yak.List())
      {
        Console.WriteLine(p.Name + " (" + p.Version + ")");
      }

      return 0;
    }
  }
}
