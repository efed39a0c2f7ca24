/*
 * Parses the cache arguments, then builds the persistent local package repository cache for the
 * current working folder, sending progress messages to Log.Write and returning 0.
 */
using DocoptNet;
using Yak.Helpers;
using System.IO;

namespace Yak.Cli.Commands
{
  [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
  class CacheCommand : ICommand
  {
    const string usage =
      @"Usage: yak cache [-h | --help]";

    public string Name => "cache";

    public CacheCommand()
    {
    }

    public int Execute(string[] args)
    {
      new Docopt().Apply(usage, args, help: true, version: null, exit: true);

      string directory = Directory.GetCurrentDirectory();

      LocalPackageRepository.BuildPersistentCache(directory, Log.Write);

      return 0;
    }
  }
}
