using System.Diagnostics.CodeAnalysis;
using Yak.Core;
using Yak.Helpers;
using Yak.Inspectors;
using YamlDotNet.Core;

/// Disable 'Missing XML comment for publicly visible type or member'
#pragma warning disable CS1591

namespace Yak.Cli.Commands
{
  [ExcludeFromCodeCoverage]
  class BuildCommand : ICommand
  {
    const string usage = @"usage: yak build [options]

Options:
    --platform PLATFORM  The platform where the package will run ('win', 'mac' or 'any')
    --version VERSION    Override the version number in manifest.yml with this
    -h, --help           Get help (equivalent to `yak help build`)
";

    public string Name => "build";
    readonly string[] _version_placeholders = new[] { "$version", "$version$" };

    public int Execute(string[] args)
    {
      var options = new DocoptNet.Docopt().Apply(usage, args, help: true, version: null, exit: true);

      // get the current directory
      var path = Directory.GetCurrentDirectory();

      Console.WriteLine("Building package from contents of {0}", path);
      Console.WriteLine();

      // Bail out if there's no content in this directory
      if (!Directory.EnumerateFileSystemEntries(path)
                    .Where(f => !f.EndsWith(".yak") && !f.EndsWith(".pozadu") && Path.GetFileName(f) != "manifest.yml")
                    .Take(1).Any())
      {
        Log.Error("Empty package!");
        return 1;
      }

      // Attempt to read the manifest file
      var manifest_path = Path.Combine(path, ManifestFile.DEFAULT_FILENAME);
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

      Console.WriteLine($"Found {ManifestFile.DEFAULT_FILENAME} for package: {manifest.Name} ({manifest.Version})");

      var orig_path = manifest_path + ".orig";
      // The pre-upgrade manifest is kept as manifest.yml.orig and left out of the package by the
      // file selector below.
      if (manifest.Upgrade())
      {
        File.Copy(manifest_path, orig_path, true);
        manifest.WriteYaml(manifest_path);
        Console.WriteLine("Upgrading manifest.yml to remove deprecated fields");
      }

      var version = options["--version"]?.ToString();
      if (!string.IsNullOrEmpty(version))
        manifest.Version = version;

      var platform = options["--platform"]?.ToString();
      if (!string.IsNullOrEmpty(platform))
        manifest.Platform = platform;

      var inspector = Yak.Helpers.Content.GetInspector(path);
      InspectionInfo info = null;
      if (inspector == null)
      {
        Log.Warn("No files found that could be inspected");
      }
      else
      {
        var name = Path.GetFileName(inspector.Filename);
        Console.WriteLine("Inspecting content: {0}", name);

        try
        {
          info = inspector.Inspect();
        }
        catch (InspectionException e)
        {
          Log.Error(e.Message);
        }

        if (info != null)
        {
          // Modify manifest Version to match content
          UpdateAndCheckManifest(ref manifest, info);
          // Modify manifest Keywords to include ComponentIds
          InjectInspectionGuids(ref manifest, info);
        }
        else
        {
          Log.Warn("Failed to inspect file and update manifest: " + name);
        }

        // Handle GHA Keywords.
        InjectGhaGuids(ref manifest, path);
      }

      Helpers.ShowAllMessages(path);

      // abort if manifest is invalid!
      if (!manifest.IsValid())
      {
        Log.Error("Invalid manifest file!");
        foreach (var message in manifest.Messages)
          Log.Error(message);

        return 1;
      }

      // Make backup copy of the manifest file
      var backup_path = manifest_path + ".pozadu";
      File.Copy(manifest_path, backup_path, true);
      manifest.WriteYaml(manifest_path);

      // Generate the output yak file name, e.g. marmoset-3.2.1-mac-rh9.yak
      DistributionTag distribution_tag;

      if (info != null)
        distribution_tag = DistributionTag.FromInspectionInfo(info);
      else
        distribution_tag = DistributionTag.Any;

      // Use the manifest platform, unless the .rhp is an RH9 mac bundle
      if (manifest.Platform != null)
      {
        // Mac RH9 bundles keep the platform derived from inspection, overriding the manifest.
        if (info?.IsMacRhpBundle != true)
          distribution_tag.Platform = Platform.Parse(manifest.Platform!);
      }

      // The return value is ignored; version_string, whatever TryParse yields, goes into the file
      // name.
      VersionNumber.TryParse(manifest.Version, out var version_string, showWarning: true);

      // For example name "Marmoset", version 3.2.1 and tag mac-rh9 give
      // marmoset-3.2.1-mac-rh9.yak.
      var package_file_name = string.Format("{0}-{1}-{2}.yak", manifest.Name.ToLower(), version_string, distribution_tag);

      Helpers.WriteFormattedLine("\nCreating {0}", new[] { package_file_name });

      Console.WriteLine();
      Console.ForegroundColor = ConsoleColor.DarkGray;
      Console.WriteLine(manifest.ToString());
      Console.ResetColor();

      var FileSelector = new Predicate<string>(file_name =>
      {
        // don't include any YAK packages that we've already created
        return !file_name.EndsWith(".yak", StringComparison.OrdinalIgnoreCase)

        // ..or any pozadu files
        && !file_name.EndsWith(".pozadu", StringComparison.OrdinalIgnoreCase)

        // ..or the original manifest kept after an upgrade
        && !file_name.EndsWith(".yml.orig", StringComparison.OrdinalIgnoreCase)

        // ..or any system junk files
        && !file_name.EndsWith(".DS_Store", StringComparison.OrdinalIgnoreCase)
        && !file_name.EndsWith("Thumbs.db", StringComparison.OrdinalIgnoreCase)
        && !file_name.EndsWith("desktop.ini", StringComparison.OrdinalIgnoreCase);
      });

      // now zip up the files into the output file
      var outpath = Path.Combine(path, package_file_name);
      try
      {
        ZipHelper.CreateFromDirectory(path, outpath, System.IO.Compression.CompressionLevel.Optimal, includeBaseDirectory: false, System.Text.Encoding.UTF8, FileSelector);
      }
      catch (IOException e)
      {
        Console.Error.WriteLine(e.Message);
        Console.Error.WriteLine(outpath);
        return 1;
      }
      finally
      {
        File.Copy(backup_path, manifest_path, true); // restore backup
        File.Delete(backup_path); // clean up backup
      }

      // Go ahead and write the package filename to the console.
      Console.ForegroundColor = ConsoleColor.DarkGray;
      Console.WriteLine(outpath);
      Console.WriteLine(ZipHelper.ZipArchiveToTree(outpath));
      Console.ResetColor();

      // Done
      return 0;
    }

    void PrintCreatedPackage(string package_name)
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

    void UpdateAndCheckManifest(ref Manifest manifest, InspectionInfo info)
    {
      if (info == null) return;

      // Both "$version" and "$version$" count as placeholders, after trimming; a null version
      // matches neither.
      if (_version_placeholders.Contains(manifest.Version?.Trim()))
      {
        Console.WriteLine($"Replacing $version placeholder with \"{info.Version}\" (from {info.Filename})");
        manifest.Version = info.Version;
      }
      else if (!string.IsNullOrEmpty(info.Version) && manifest.Version != info.Version)
      {
        // Only warn if the versions don't match but they _are_ both non-empty
        Log.Warn($"Content version doesn't match manifest: '{info.Version}' != '{manifest.Version}'");
      }

      // Names are compared case-insensitively since the package file name is lowercased anyway.
      if (!string.IsNullOrEmpty(info.Name) && manifest.Name.ToLower() != info.Name.ToLower())
      {
        Log.Warn($"Content name doesn't match manifest: '{info.Name}' != '{manifest.Name}'");
      }
    }

    void InjectInspectionGuids(ref Manifest manifest, InspectionInfo info)
    {
      // Nothing is injected unless the plug-in is Grasshopper 2 or reports component ids.
      if (!(info.IsGrasshopper2PlugIn || info.ComponentIds?.Count > 0))
        return;

      manifest.Keywords ??= new List<string>();

      AddKeyword(manifest, "guid", info.Id, info.Filename);

      if (info.ComponentIds is not null)
      {
        foreach (var id in info.ComponentIds!)
        {
          AddKeyword(manifest, "ioid", id, info.Filename);
        }
      }
    }

    /// <summary>
    /// Empty GUIDs are skipped and existing keywords are not duplicated; callers must ensure
    /// Keywords is non-null. ioid messages go only to debug output because there can be many.
    /// </summary>
    static void AddKeyword(Manifest manifest, string prefix, Guid guid, string filename)
    {
      if (guid == Guid.Empty)
        return;

      var guid_keyword = $"{prefix}:{guid}";

      if (!manifest.Keywords!.Contains(guid_keyword))
      {
        var msg = $"Adding {prefix} keyword \"{guid}\" for {filename}";

        if (prefix == "ioid")
        {
          Log.Debug(msg);
        }
        else
        {
          Console.WriteLine(msg);
        }

        manifest.Keywords!.Add(guid_keyword);
      }
    }

    void InjectGhaGuids(ref Manifest manifest, string path)
    {
      // Check root folder for GHA files.
      var gha_files = Directory.GetFiles(path, "*.gha", SearchOption.TopDirectoryOnly);

      // Only top-level .gha files are inspected; each failure is logged and skipped so one bad
      // assembly doesn't stop the build.
      if (gha_files.Length < 1) return;

      manifest.Keywords ??= new List<string>();

      // Inspect each gha, grab the guid and add it to the manifest
      foreach (var assembly in gha_files)
      {
        var inspector = new GrasshopperAssemblyInspector(assembly);

        InspectionInfo gha_info;
        try
        {
          gha_info = inspector.Inspect();
        }
        catch (InspectionException ex)
        {
          Log.Warn(ex.Message);
          continue;
        }
        catch (Exception ex)
        {
          Log.Warn(ex.Message);
          continue;
        }

        if (gha_info == null || gha_info.Id == Guid.Empty)
        {
          Log.Warn($"Something went wrong while inspecting {Path.GetFileName(assembly)}");
          continue;
        }

        AddKeyword(manifest, "guid", gha_info.Id, gha_info.Filename);
      }
    }
  }
}
