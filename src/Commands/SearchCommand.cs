/*
 * Searches a package repository, or lists every package when no query is given, and prints each
 * match with a version. The repository is built from the --source string, which is why the catch
 * also covers a missing directory. Without --all or --prerelease, each package's own Version is
 * printed. With either flag, versions come from the package's cached version numbers when present,
 * or from a per-package Version.GetAll request otherwise.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using DocoptNet;

namespace Yak.Cli.Commands
{
  [ExcludeFromCodeCoverage]
  class SearchCommand : ICommand
  {
    readonly string usage =
$@"Usage: yak search [options] [<query>]

  Options:
    --prerelease      Display prerelease package versions
    -a, --all         Display all package versions
    -s, --source URL  Package repository location [default: {YakClient.YakApiUrl}]
    -h, --help        Get help (equivalent to `yak help search`)
";

    public SearchCommand() { }

    public string Name => "search";

    public int Execute(string[] args)
    {
      var arguments = new Docopt().Apply(usage, args, version: null, exit: true);
      // The usage text gives --source a default, so this gets either that URL or the user's value.
      string source = arguments["--source"].ToString();
      string query = arguments["<query>"]?.ToString();
      bool pre = arguments["--prerelease"].IsTrue;
      bool all = arguments["--all"].IsTrue;

      return Search(query, source, pre, all).Result;
    }

    static async Task<int> Search(string query, string source, bool pre = false, bool all = false)
    {
      var repo = PackageRepositoryFactory.Create(source, Program._cli_product_info);
      var yak = new YakClient(repo);
      yak.Log = Log.Write;

      Package[] results;
      try
      {
        if (string.IsNullOrEmpty(query))
          results = await yak.Package.GetAll();
        else
          results = await yak.Search(query);
      }
      catch (Exception e) when (e is ApiException || e is System.IO.DirectoryNotFoundException)
      {
        Log.Error(e.Message);
        return 1;
      }

      if (!all && !pre)
      {
        foreach (Package p in results)
          Console.WriteLine(p.Name + " (" + p.Version + ")");
      }
      else
      {
        foreach (var result in results)
        {
          string version = "";
          if (result._version_numbers != null)
          {
            var version_numbers = result._version_numbers;
            // Without --prerelease, prerelease numbers are removed first. With --all the rest are
            // joined, e.g. "1.1.0, 1.0.0"; otherwise the first remaining one is normalised and
            // shown.
            if (!pre)
              version_numbers = version_numbers.Where(x => !x.IsPrerelease).ToList();

            if (all)
              version = string.Join(", ", version_numbers);
            else
              version = version_numbers.First().ToNormalisedString();
          }
          else
          {
            IEnumerable<Version> versions;
            try
            {
              versions = await yak.Version.GetAll(result.Name);
            }
            catch (ApiException e)
            {
              // A failed version lookup aborts the whole search with 1, even if earlier packages
              // were already printed.
              Log.Error(e.Message);
              return 1;
            }
            if (!pre)
              versions = versions.Where(x => !x.Prerelease);

            // A package whose fetched versions are all filtered out is skipped entirely rather
            // than printed with an empty version.
            if (!versions.Any())
              continue;

            if (all)
              version = string.Join(", ", versions.Select(x => x.Number));
            else
              version = versions.First().Number;
          }

          Console.WriteLine(string.Format("{0} ({1})", result.Name, version));
        }
      }

      return 0;
    }
  }
}
