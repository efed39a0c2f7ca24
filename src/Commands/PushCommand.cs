/*
 * Uploads a package archive to a repository and prints a summary of what was published. Execute
 * checks that the file exists and resolves --source before Push runs. Push authenticates with the
 * cached token and uploads while showing a progress bar. It then reads manifest.yml from inside
 * the archive, and the distribution details from the filename, to build the summary. Upload
 * failures return 1, with a re-login hint on HTTP 401.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using DocoptNet;
using Yak;
using Yak.Cli;
using Yak.Helpers;

namespace Yak.Cli.Commands
{
  [ExcludeFromCodeCoverage]
  class PushCommand : ICommand
  {
    readonly string usage =
$@"usage: yak push [options] <filename>

Options:
    -s, --source URL  Package repository location [default: {YakClient.YakApiUrl}].
    -h, --help        Get help (equivalent to `yak help push`)
";

    public PushCommand() { }

    public string Name => "push";

    public int Execute(string[] args)
    {
      var arguments = new Docopt().Apply(usage, args, version: null, exit: true);
      var filename = arguments["<filename>"].ToString();

      if (!File.Exists(filename))
      {
        Console.Error.WriteLine("Could not find file \"" + Path.GetFullPath(filename) + "\"");
        return 1;
      }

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

      return Push(filename, source).Result;
    }

    async System.Threading.Tasks.Task<int> Push(string filename, Uri source)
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

      // The size comes from the local file and appears in the summary as formatted bytes.
      var size = new FileInfo(filename).Length;

      try
      {
        // The progress bar is disposed as soon as the upload finishes or throws, before any
        // summary output.
        using (ProgressBar progress = new ProgressBar())
          await client.Package.Push(filename, progress);
      }
      catch (ApiException e)
      {
        Console.Error.WriteLine(e.Message);
        if (e.StatusCode == 401)
          Console.WriteLine("Please `yak login` again");

        return 1;
      }

      // The manifest is read only after a successful upload; GetManifest throws
      // FileNotFoundException if the archive has no manifest.yml.
      var m = GetManifest(filename);
      var distribution = Distribution.FromFilename(Path.GetFileName(filename));

      // The parse result is ignored; the parsed number only decides the prerelease label.
      VersionNumber.TryParse(m.Version, out VersionNumber version_number);

      Helpers.WriteFormattedLine("Successfully published {0} to {1}", new[] { $"{m.Name} ({m.Version})", source.ToString() });

      Console.ForegroundColor = ConsoleColor.DarkGray;

      // The doubled braces survive interpolation as a literal {0}, which WriteFormattedLine then
      // fills with "(prerelease)" or an empty string.
      Helpers.WriteFormattedLine($@"
Details
=======

name:          {m.Name}
version:       {m.Version} {{0}}
rhino version: {distribution.RhinoVersionString}
platform:      {distribution.PlatformString}
size:          {Helpers.FormatBytes(size)}
", new[] { version_number.IsPrerelease ? "(prerelease)" : "" });
      Console.ResetColor();

      return 0;
    }

    /// <summary>
    /// Opens the archive read-only and deserialises its root manifest.yml entry; both the archive
    /// and the entry stream are disposed before returning.
    /// </summary>
    Manifest GetManifest(string filename)
    {
      using (ZipArchive zip = ZipFile.OpenRead(filename))
      {
        ZipArchiveEntry entry = zip.GetEntry("manifest.yml");
        if (null == entry)
          throw new FileNotFoundException("No manifest file found in package.");

        using (var stream = entry.Open())
        {
          return Manifest.FromStream(stream);
        }
      }
    }
  }
}
