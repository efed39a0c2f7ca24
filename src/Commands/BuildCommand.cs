/*
 * Builds a .yak package archive from the current folder in a fixed order: refuse an empty folder,
 * load manifest.yml, apply command-line overrides, inspect the content, validate, then zip. One
 * Manifest object is changed along the way, gaining the inspected version and guid/ioid keywords.
 * The DistributionTag derived from inspection supplies the platform and host-version part of the
 * file name. The resolved manifest sits in manifest.yml only while zipping. The pre-zip copy is
 * kept in a .pozadu file and restored in a finally block, so the folder's manifest keeps its
 * placeholders.
 */
using System;
using Yak.Inspectors;
using Yak.Helpers;
using System.Collections.Generic;
using System.Linq;
using DocoptNet;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Yak.Cli.Commands
{
  using Version = System.Version;

  [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
  class BuildCommand : ICommand
  {
    public string Name => "build";

    const string usage =
    @"usage: yak build [options]

Options:
    --platform PLATFORM  The platform where the package will run ('win', 'mac' or 'any')
    --rhino RHINO        The minimum Rhino version the package needs (e.g. '8' or '8.5'), or 'any',
                         instead of the one the content was built against
    --version VERSION    Override the version number in manifest.yml with this
    -h, --help           Get help (equivalent to `yak help build`)
";

    readonly string[] _version_placeholders = new[] { "$version", "$version$" };
    const string MANIFEST = "manifest.yml";

    public BuildCommand()
    {
    }

    public int Execute(string[] args)
    {
      var arguments = new Docopt().Apply(usage, args, help: true, version: null, exit: true);

      string directory = Directory.GetCurrentDirectory();

      Console.WriteLine("Building package from contents of {0}", directory);
      Console.WriteLine();

      // Check that there's something to package up
      if (!Directory
        .EnumerateFileSystemEntries(directory)
        .Where(f => !f.EndsWith(".yak") && !f.EndsWith(".pozadu") && Path.GetFileName(f) != MANIFEST)
        .Take(1)
        .Any()
      )
      {
        Log.Error("Empty package!");
        return 1;
      }

      // Parse manifest
      string manifest_path = Path.Combine(directory, MANIFEST);
      Manifest manifest = null;
      try
      {
        manifest = Manifest.FromFile(manifest_path);
      }
      catch (Exception e)
      {
        Log.Error(e.Message);
        return 1;
      }
      Console.WriteLine($"Found {MANIFEST} for package: {manifest.Name} ({manifest.Version})");

      // Save manifest if upgraded
      string orig_manifest_path = manifest_path + ".orig";
      // The untouched file is copied to manifest.yml.orig, overwriting any earlier copy, before
      // the upgraded YAML replaces it; unlike the later temporary write, this change stays on
      // disk.
      if (manifest.Upgrade())
      {
        File.Copy(manifest_path, orig_manifest_path, true);
        manifest.WriteYaml(manifest_path);
        Console.WriteLine($"Upgrading {MANIFEST} to remove deprecated fields");
      }

      // Override version number with CLI option
      string ver_override = arguments["--version"]?.ToString();
      // An empty --version value counts as not given.
      if (!string.IsNullOrEmpty(ver_override))
      {
        manifest.Version = ver_override;
      }

      // Override platform with CLI option
      string platform_override = arguments["--platform"]?.ToString();
      if (!string.IsNullOrEmpty(platform_override))
      {
        manifest.Platform = platform_override;
      }

      // Override the minimum Rhino version with CLI option
      string rhino_override = arguments["--rhino"]?.ToString();
      Version rhino_override_version = null;
      // A null rhino_override means the option was absent. A value that fails to parse stops the
      // build before inspection, but after any manifest upgrade has already been written.
      if (rhino_override != null && !DistributionTag.TryParseRhinoVersion(rhino_override, out rhino_override_version))
      {
        Log.Error($"Invalid Rhino version '{rhino_override}': use 'any', or a version such as '8' or '8.5'");
        return 1;
      }

      // Inspect content
      var inspector = Content.GetInspector(directory);
      InspectionInfo info = null;
      // Without an inspector, info stays null: no version or keyword injection happens, the .gha
      // scan is skipped, and the distribution tag later falls back to Any.
      if (inspector == null)
      {
        Log.Warn("No files found that could be inspected");
      }
      else
      {
        string filename = Path.GetFileName(inspector.Filename);
        Console.WriteLine("Inspecting content: {0}", filename);
        try
        {
          info = inspector.Inspect();
        }
        catch (InspectionException e)
        {
          // An inspection failure is only logged; the build goes on with info null.
          Log.Error(e.Message);
        }
        if (info != null)
        {
          UpdateAndCheckManifest(ref manifest, info);
          InjectInspectionGuids(ref manifest, info);
        }
        else
        {
          Log.Warn($"Failed to inspect file and update manifest: {filename}");
        }

        // Runs whether or not the main inspection succeeded, adding a guid keyword for each
        // top-level .gha file.
        InjectGhaGuids(ref manifest, directory);
      }

      // Check for WARNING files before building
      Helpers.ShowAllMessages(directory);

      // Validate
      if (!manifest.IsValid())
      {
        Log.Error("Invalid manifest file!");
        foreach (string message in manifest.Messages)
        {
          Log.Error(message);
        }
        return 1;
      }

      // We don't want to include $version replacement in the archive
      string backup_path = manifest_path + ".pozadu";
      // The copy keeps the manifest as it was before overrides and injected keywords; the write
      // below puts the resolved values into the file that gets zipped.
      File.Copy(manifest_path, backup_path, true);
      manifest.WriteYaml(manifest_path);

      // Calculate package distribution name
      DistributionTag dt;
      if (info != null)
      {
        dt = DistributionTag.FromInspectionInfo(info);
      }
      else
      {
        // Default to any platform
        dt = DistributionTag.Any;
      }

      // Allow manifest to override the platform value
      if (manifest.Platform != null && info?.IsMacRhpBundle != true)
      {
        // The manifest or --platform value replaces the detected platform, except for a Mac
        // plug-in bundle, whose detected platform is kept.
        dt.Platform = Platform.Parse(manifest.Platform);
      }

      // Allow CLI option to override the Rhino version value
      if (rhino_override != null)
      {
        Version detected_rhino_version = dt.RhinoVersion;
        // Only the major and minor parts of the detected version are compared. Content built
        // against 8.5.x passes with --rhino 8.5 but warns with --rhino 8 (8.0). The override is
        // applied even when it warns.
        if (rhino_override_version != null && detected_rhino_version != null
          && rhino_override_version < new Version(detected_rhino_version.Major, detected_rhino_version.Minor))
        {
          Log.Warn($"Package says it needs Rhino {rhino_override_version.Major}.{rhino_override_version.Minor}, "
            + $"but {info.Filename} was built against Rhino {detected_rhino_version.Major}.{detected_rhino_version.Minor}");
        }
        // When the parsed version is null, as the check above allows for, this clears the detected
        // version.
        dt.RhinoVersion = rhino_override_version;
      }

      // The success flag is ignored; version gets whatever TryParse outputs, with any package
      // suffix dropped.
      VersionNumber.TryParse(manifest.Version, out string version, ignorePkgSuffix: true);
      // The name is lowercased, so a manifest named 'Foo' produces 'foo-<version>-<tag>.yak'.
      string package_name = $"{manifest.Name.ToLower()}-{version}-{dt}.yak";
      Helpers.WriteFormattedLine("\nCreating {0}", package_name);
      Console.WriteLine();
      Console.ForegroundColor = ConsoleColor.DarkGray;
      Console.WriteLine(manifest.ToString());
      Console.ResetColor();

      // Create package archive
      Predicate<string> keep = file_name =>
        !file_name.EndsWith(".yak", StringComparison.OrdinalIgnoreCase) &&
        !file_name.EndsWith(".pozadu", StringComparison.OrdinalIgnoreCase) &&
        !file_name.EndsWith(".yml.orig", StringComparison.OrdinalIgnoreCase) &&
        // Some common files that - if included in the package - should not cause package rejection
        !file_name.EndsWith(".DS_Store", StringComparison.OrdinalIgnoreCase) &&
        !file_name.EndsWith("Thumbs.db", StringComparison.OrdinalIgnoreCase) &&
        !file_name.EndsWith("desktop.ini", StringComparison.OrdinalIgnoreCase);

      // The predicate above returns true for entries to keep. Earlier .yak packages, the .pozadu
      // and .yml.orig backups and common OS metadata files are left out, matched by name suffix
      // ignoring case.
      string package_path = Path.Combine(directory, package_name);
      try
      {
        // With includeBaseDirectory false, the folder's files sit at the archive root rather than
        // under the folder's name.
        ZipHelper.CreateFromDirectory(
          sourceDirectoryName: directory,
          destinationArchiveFileName: package_path,
          compressionLevel: CompressionLevel.Optimal,
          includeBaseDirectory: false,
          entryNameEncoding: Encoding.UTF8,
          entryNameFilter: keep);
      }
      catch (IOException e)
      {
        // The message and target path go to stderr and the build fails; the finally block still
        // restores manifest.yml.
        Console.Error.WriteLine(e.Message);
        Console.Error.WriteLine(package_path);
        return 1;
      }
      finally
      {
        // Restores the pre-zip manifest whether zipping succeeded or threw, then removes the
        // backup.
        File.Copy(backup_path, manifest_path, true);
        File.Delete(backup_path);
      }

      // Entirely optional, so try/finally not required
      Console.ForegroundColor = ConsoleColor.DarkGray;
      Console.WriteLine(package_path);
      // Reads the finished archive back to print its entry tree.
      Console.WriteLine(ZipHelper.ZipArchiveToTree(package_path));
      Console.ResetColor();
      return 0;
    }

    private void PrintCreatedPackage(string package_name)
    {
      try
      {
        Console.Write("Creating ");
        Console.ForegroundColor = ConsoleColor.Cyan;
        Console.WriteLine(package_name);
      }
      finally
      {
        Console.ResetColor();
      }
    }

    /// <summary>
    /// A $version or $version$ placeholder, after trimming, is filled with the inspected version. A
    /// concrete manifest version that differs only produces a warning, and so does a name that
    /// differs when case is ignored.
    /// </summary>
    private void UpdateAndCheckManifest(ref Manifest manifest, InspectionInfo info)
    {
      if (info == null)
        return;

      // Check for inspected version vs manifest version
      if (_version_placeholders.Contains(manifest.Version?.Trim()))
      {
        Console.WriteLine($"Replacing $version placeholder with \"{info.Version}\" (from {info.Filename})");
        manifest.Version = info.Version;
      }
      // Otherwise, just warn him if they don't match
      else if (!string.IsNullOrEmpty(info.Version)
        && manifest.Version != info.Version)
      {
        Log.Warn($"Content version doesn't match manifest: '{info.Version}' != '{manifest.Version}'");
      }

      // Check for top-level name
      if (!string.IsNullOrEmpty(info.Name)
        && manifest.Name.ToLower() != info.Name.ToLower())
      {
        Log.Warn($"Content name doesn't match manifest: '{info.Name}' != '{manifest.Name}'");
      }
    }

    /// <summary>
    /// Adds 'guid:&lt;Id&gt;' plus one 'ioid:&lt;id&gt;' per component id. This happens only for a
    /// Grasshopper 2 plug-in or for content reporting at least one component id; a null
    /// ComponentIds counts as none.
    /// </summary>
    private void InjectInspectionGuids(ref Manifest manifest, InspectionInfo info)
    {
      bool hasIoids = info.ComponentIds is IEnumerable<Guid> c && c.Any();

      // Only Grasshopper2 plug-ins or content with components get keywords
      if (!(info.IsGrasshopper2PlugIn || hasIoids))
        return;

      manifest.Keywords = manifest.Keywords ?? new List<string>();

      AddKeyword(manifest, "guid", info.Id, info.Filename);

      if (info.ComponentIds is IEnumerable<Guid> ids)
      {
        foreach (var id in ids)
          AddKeyword(manifest, "ioid", id, info.Filename);
      }
    }

    /// <summary>
    /// Skips Guid.Empty and keywords already present, so the main inspection and the .gha scan can
    /// report the same assembly without duplicates. ioid messages go only to debug output, and guid
    /// messages go to the console.
    /// </summary>
    private static void AddKeyword(Manifest manifest, string prefix, Guid guid, string filename)
    {
      if (guid == Guid.Empty)
        return;

      string keyword = $"{prefix}:{guid}";
      if (!manifest.Keywords.Contains(keyword))
      {
        string msg = $"Adding {prefix} keyword \"{guid}\" for {filename}";

        if (prefix == "ioid")
          Log.Debug(msg);
        else
          Console.WriteLine(msg);

        manifest.Keywords.Add(keyword);
      }
    }

    /// <summary>
    /// Inspects each .gha directly in the folder on its own. An exception or a null result only
    /// warns and moves on to the next file, and an empty Id adds nothing.
    /// </summary>
    private void InjectGhaGuids(ref Manifest manifest, string path)
    {
      string[] ghas = Directory.GetFiles(path, "*.gha", SearchOption.TopDirectoryOnly);
      if (ghas.Length < 1)
        return;

      manifest.Keywords = manifest.Keywords ?? new List<string>();

      foreach (var gha in ghas)
      {
        string filename = Path.GetFileName(gha);
        var inspector = new GrasshopperAssemblyInspector(gha);
        InspectionInfo inspect_info;

        try
        {
          inspect_info = inspector.Inspect();
        }
        catch (Exception e)
        {
          Log.Warn($"Couldn't work out the Id of {filename} ({e.Message}), so no guid keyword was added for it");
          continue;
        }

        if (inspect_info == null)
        {
          Log.Warn("Couldn't work out the Id of " + filename + ", so no guid keyword was added for it");
        }
        else if (inspect_info.Id != Guid.Empty)
        {
          AddKeyword(manifest, "guid", inspect_info.Id, inspect_info.Filename);
        }
      }
    }
  }
}
