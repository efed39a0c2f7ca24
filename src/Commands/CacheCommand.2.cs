using System.Diagnostics.CodeAnalysis;

/// Disable 'Missing XML comment for publicly visible type or member'
#pragma warning disable CS1591

namespace Yak.Cli.Commands
{
  [ExcludeFromCodeCoverage]
  class CacheCommand : ICommand
  {
    const string usage = "Usage: yak cache [-h | --help]";

    public string Name => "cache";

    public int Execute(string[] args)
    {
      new DocoptNet.Docopt().Apply(usage, args, help: true, version: null, exit: true);

      var PackageDirectory = Directory.GetCurrentDirectory();

      // Trigger cache building the local packages in the current directory
      LocalPackageRepository.BuildPersistentCache(PackageDirectory, Log.Write);

      return 0;
    }
  }
}
