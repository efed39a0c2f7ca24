/*
 * Generates a manifest.yml by inspecting a plugin file or directory, filling any gaps with
 * placeholder values. Execute refuses to run when the output directory already holds a manifest,
 * or is missing or empty. It then picks an inspector for the input path and copies the inspection
 * results into a Manifest. Next it normalises the name, validates the version, prints the manifest
 * and writes it as YAML. The file is written even when inspection fails, so the user can edit the
 * placeholders by hand.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using DocoptNet;
using Yak.Helpers;
using Yak.Inspectors;

namespace Yak.Cli.Commands
{
  [ExcludeFromCodeCoverage]
  class SpecCommand : ICommand
  {
    readonly string usage =
@"Usage: yak spec [options]

Options:
    --input FILE|DIR   The .rhp or .gha, or root directory to scan. Defaults to the current directory.
    --output DIR       Directory to write manifest.yml file to. Defaults to current directory.
    -h, --help         Get help (equivalent to `yak help spec`)
";

    public SpecCommand() { }

    public string Name => "spec";

    public int Execute(string[] args)
    {
      var arguments = new Docopt().Apply(usage, args, version: null, exit: true);

      // 'output' is the directory we want to write manifest.yml.
      string output = arguments["--output"]?.ToString();
      if (string.IsNullOrEmpty(output))
        output = Directory.GetCurrentDirectory();

      // check manifest.yml doesn't already exist
      string manifestPath = Path.Combine(output, "manifest.yml");
      if (File.Exists(manifestPath))
      {
        Log.Warn("Found existing manifest.yml. Skipping...");
        return 1;
      }

      // Cheeky bit so we don't create a manifest for
      // an empty folder.
      if (!Directory.Exists(output) || !Directory.EnumerateFileSystemEntries(output).Any())
      {
        Console.Error.WriteLine("Empty directory!");
        return 1;
      }

      // scan root directory for a rhp file or gha file
      Manifest manifest = new Manifest();
      IInspector inspector = null;

      // 'input' is either of:
      // - specific path to an (gha|rhp)
      // - directory
      // - path unspecified
      string input = arguments["--input"]?.ToString();
      if (!string.IsNullOrEmpty(input))
      {
        // Reusing output as the inspection path lets --input override the scan location, while
        // manifestPath keeps pointing at the --output directory.
        output = input;
      }

      input = Path.GetFullPath(output);
      Log.Debug("Inspection path: " + input);
      inspector = Yak.Helpers.Content.GetInspector(input);

      InspectionInfo info = null;
      if (inspector is null)
      {
        Log.Warn("No files found that could be inspected");
      }
      else
      {
        var relative_filename = System.IO.Path.GetRelativePath(input, inspector.Filename);

        // rhp or gh
        Console.WriteLine("Inspecting content: {0}", relative_filename);
        try
        {
          // actually inspect the (gha|rhp)
          info = inspector.Inspect();
        }
        catch (InspectionException e)
        {
          // An inspection error is only a warning; info stays null and the manifest falls back to
          // placeholders.
          Log.Warn(e.Message);
        }
      }

      if (info is null)
      {
        Log.Warn("Inspection failed");
      }
      else
      {
        manifest.Name = info.Name;
        manifest.Version = info.Version;
        manifest.Authors = info.Authors;
        manifest.Description = info.Description;
        manifest.License = info.License;
        manifest.Url = info.Url;

        if (!string.IsNullOrEmpty(manifest.Name))
          // This should really be done serverside.
          manifest.Name = manifest.Name.Replace(' ', '-');

        // An unparsable version is only logged; it is still written to the manifest unchanged.
        if (!string.IsNullOrEmpty(manifest.Version) && !VersionNumber.TryParse(manifest.Version, out var _))
        {
          Log.Error($@"Invalid version number: {manifest.Version}

Version numbers must either follow ""Semantic Versioning 2.0.0""
(https://semver.org) or Microsoft's System.Version format
(""major.minor.build.revision""). Partial version numbers are tolerated (e.g.
""0.1-pre"") but they will be expanded by the server (e.g. ""0.1.0-pre"") to
avoid duplicates.");
        }
      }

      Helpers.ShowAllMessages(input);

      // Placeholders mark each field the user must fill in; License gets no placeholder and may
      // stay empty.
      if (string.IsNullOrEmpty(manifest.Name))
        manifest.Name = "<name>";
      if (string.IsNullOrEmpty(manifest.Version))
        manifest.Version = "<version>";
      if (manifest.Authors == null || manifest.Authors.Count < 1)
        manifest.Authors = new List<string> { "<author>" };
      if (string.IsNullOrEmpty(manifest.Description))
        manifest.Description = "<description>";
      if (string.IsNullOrEmpty(manifest.Url))
        manifest.Url = "<url>";

      Console.WriteLine(); // separator
      Console.WriteLine(manifest);
      Console.WriteLine(); // separator

      manifest.WriteYaml(manifestPath);
      Console.WriteLine("Saved to " + manifestPath);

      return 0;
    }
  }
}
