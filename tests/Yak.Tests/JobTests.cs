/*
 * Runs each yak command as a separate process with its own HOME and checks the exit code, both
 * output streams and any files left on disk. All tests share one YakFixture through the "jobs"
 * collection. That fixture runs one package server, which already holds SamplePlugIn 1.2.3 and
 * 1.3.0 and Sample-Gha 2.0.0-beta before any test starts. The tests that change the server keep
 * other tests' expectations true. Push uploads under a new package name, and the yank and owner
 * changes are undone within their own test.
 */
using System.IO.Compression;
using Xunit;

namespace Yak.Tests
{
  /// <summary>One test a job, each running yak as a user does.</summary>
  [Collection("jobs")]
  public class JobTests
  {
    /// <summary>
    /// Built once for the whole collection and passed to every test instance, so Work, Source and
    /// Packages are the same across tests.
    /// </summary>
    readonly YakFixture _f;

    public JobTests(YakFixture fixture) { _f = fixture; }

    /// <summary>
    /// Runs in the shared Work folder. Tests whose command reads or writes files in the working
    /// directory (spec, build, cache) call YakFixture.Run with their own folder instead.
    /// </summary>
    Result Yak(string home, params string[] args) => YakFixture.Run(home, _f.Work, args);

    /// <summary>
    /// Installed packages are expected under this folder, one subfolder per package name and, below
    /// it, one per version.
    /// </summary>
    string PackageFolder(string home) => Path.Combine(home, ".config", "yak", "packages", "9.0");

    [Fact]
    public void Help_version_and_unknown_command()
    {
      // Home(null) has no token, so none of these commands can depend on a login.
      var home = _f.Home(null);
      Assert.Contains("usage: yak [--debug] <command>", Yak(home, "--help").Out);
      Assert.Contains("yak push [options] <filename>", Yak(home, "help", "push").Out);
      Assert.Contains("No manual entry for yak-nothing", Yak(home, "help", "nothing").Out);
      // Only checks that at least a major.minor pair is printed.
      Assert.Matches(@"\d+\.\d+", Yak(home, "version").Out);
      // An unknown command must fail with exit code 1 and name the command in its message.
      var unknown = Yak(home, "frobnicate");
      Assert.Equal(1, unknown.Code);
      Assert.Contains("frobnicate is not a yak command", unknown.Out);
    }

    [Fact]
    public void Spec_writes_manifest_from_plugin_and_refuses_an_existing_one()
    {
      var dir = _f.NewFolder();
      // spec inspects the plug-in it finds in its working directory and writes manifest.yml beside
      // it.
      File.Copy(YakFixture.SampleRhp, Path.Combine(dir, "SampleRhp.rhp"));
      var spec = YakFixture.Run(_f.Home(null), dir, "spec", "--debug");
      Assert.Equal(0, spec.Code);
      // The debug message may go to either stream, so both are joined before the check.
      Assert.Contains("Inspection path", spec.Out + spec.Err);
      var manifest = File.ReadAllText(Path.Combine(dir, "manifest.yml"));
      Assert.Contains("name: SamplePlugIn", manifest);
      Assert.Contains("version: 1.2.3", manifest);
      Assert.Contains("- Sample Author", manifest);
      Assert.Contains("description: A sample plug-in", manifest);
      // A second spec in the same folder fails because manifest.yml now exists, and spec in an
      // empty folder fails because there is nothing to inspect.
      Assert.NotEqual(0, YakFixture.Run(_f.Home(null), dir, "spec").Code);
      Assert.NotEqual(0, YakFixture.Run(_f.Home(null), _f.NewFolder(), "spec").Code);
    }

    [Fact]
    public void Build_names_the_package_by_its_tag_and_restores_the_manifest()
    {
      // The folder holds the .gha and a manifest with a real url, as SpecFolder leaves it.
      var dir = _f.SpecFolder(YakFixture.SampleGha);
      var before = File.ReadAllText(Path.Combine(dir, "manifest.yml"));
      var build = YakFixture.Run(_f.Home(null), dir, "build", "--platform", "win", "--rhino", "8");
      Assert.Equal(0, build.Code);
      Assert.Contains("manifest.yml", build.Out);
      // The name is lowercased and the tag comes from the flags: Sample-Gha, version 2.0.0-beta,
      // --platform win and --rhino 8 give sample-gha-2.0.0-beta-win-rh8.yak.
      var package = Path.Combine(dir, "sample-gha-2.0.0-beta-win-rh8.yak");
      using (var zip = ZipFile.OpenRead(package))
      using (var reader = new StreamReader(zip.GetEntry("manifest.yml").Open()))
      {
        var manifest = reader.ReadToEnd();
        Assert.Contains("guid:0d9c3e1a", manifest);
        Assert.Contains("platform: win", manifest);
      }
      Assert.Equal(before, File.ReadAllText(Path.Combine(dir, "manifest.yml")));
      // A host version that is not numeric makes build fail.
      Assert.NotEqual(0, YakFixture.Run(_f.Home(null), dir, "build", "--rhino", "eight").Code);
    }

    [Fact]
    public void Push_uploads_with_the_cached_token()
    {
      var dir = _f.SpecFolder(YakFixture.SampleRhp);
      var manifest = Path.Combine(dir, "manifest.yml");
      // The package is renamed so this push adds no versions to SamplePlugIn, whose version list
      // the search, install and yank tests assert.
      File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("name: SamplePlugIn", "name: PushedPlugIn"));
      Assert.Equal(0, YakFixture.Run(_f.Home(null), dir, "build").Code);
      // With no flags, the platform is any and the host version 8.5 is taken from the plug-in,
      // which gives the tag any-rh8_5.
      var file = Path.Combine(dir, "pushedplugin-1.2.3-any-rh8_5.yak");

      // Without a token, push exits 1 with its message on stderr. An unreadable token is rejected
      // with the message on stdout, which is why the two checks read different streams.
      var anonymous = Yak(_f.Home(null), "push", file, "--source", _f.Source);
      Assert.Equal(1, anonymous.Code);
      Assert.Contains("`yak login` again", anonymous.Err);
      var expired = _f.Home("pusher@example.com");
      File.WriteAllText(Path.Combine(expired, ".config", "yak", "token"), "not-a-token");
      var rejected = Yak(expired, "push", file, "--source", _f.Source);
      Assert.Equal(1, rejected.Code);
      Assert.Contains("Please `yak login` again", rejected.Out);

      // A fresh HOME holding a well-formed token for the same user.
      var push = Yak(_f.Home("pusher@example.com"), "push", file, "--source", _f.Source);
      Assert.Equal(0, push.Code);
      Assert.Contains("Successfully published PushedPlugIn (1.2.3)", push.Out);
      Assert.Contains("rhino version: 8.5", push.Out);
      // Search needs no token and finds the pushed package by part of its name.
      Assert.Contains("PushedPlugIn (1.2.3)", Yak(_f.Home(null), "search", "pushed", "--source", _f.Source).Out);
    }

    [Fact]
    public void Search_lists_latest_versions_prereleases_and_all()
    {
      var home = _f.Home(null);
      // A plain search shows only the latest version of each package, and it still lists
      // Sample-Gha, whose only version is a prerelease.
      var all = Yak(home, "search", "--source", _f.Source).Out;
      Assert.Contains("SamplePlugIn (1.3.0)", all);
      Assert.Contains("Sample-Gha (2.0.0-beta)", all);
      // The query filters by name, so "plugin" matches SamplePlugIn but not Sample-Gha.
      Assert.DoesNotContain("Sample-Gha", Yak(home, "search", "plugin", "--source", _f.Source).Out);
      // --all lists every release version, newest first, but leaves out a package that has only
      // prereleases unless --prerelease is given.
      var releases = Yak(home, "search", "--all", "--source", _f.Source).Out;
      Assert.Contains("SamplePlugIn (1.3.0, 1.2.3)", releases);
      Assert.DoesNotContain("Sample-Gha", releases);
      Assert.Contains("Sample-Gha (2.0.0-beta)", Yak(home, "search", "gha", "--prerelease", "--source", _f.Source).Out);

      // A server that lists a package but fails its versions request ends the search with code 1.
      var port = YakFixture.FreePort();
      using (var failing = new System.Net.HttpListener())
      {
        failing.Prefixes.Add($"http://127.0.0.1:{port}/");
        failing.Start();
        // Answers every request until the listener is closed. /packages gets a one-package list
        // with status 200, and every other path gets 500 with a JSON message.
        Task.Run(async () =>
        {
          while (true)
          {
            var context = await failing.GetContextAsync();
            var listing = context.Request.Url.AbsolutePath == "/packages";
            context.Response.StatusCode = listing ? 200 : 500;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(System.Text.Encoding.UTF8.GetBytes(
              listing ? "[{\"name\":\"Ghost\",\"version\":\"1.0.0\"}]" : "{\"message\":\"versions unavailable\"}"));
            context.Response.Close();
          }
        });
        var failed = Yak(home, "search", "--all", "--source", $"http://127.0.0.1:{port}/");
        Assert.Equal(1, failed.Code);
        // The server's message text must reach stderr.
        Assert.Contains("versions unavailable", failed.Err);
      }
    }

    [Fact]
    public void Install_downloads_the_latest_or_a_named_version()
    {
      var home = _f.Home(null);
      // A lowercase name still resolves to SamplePlugIn, and with no version the latest, 1.3.0, is
      // installed with the plug-in file inside its version folder.
      Assert.Equal(0, Yak(home, "install", "sampleplugin", "--source", _f.Source).Code);
      Assert.True(File.Exists(Path.Combine(PackageFolder(home), "SamplePlugIn", "1.3.0", "SampleRhp.rhp")));
      // Naming 1.2.3 installs that version beside 1.3.0 rather than replacing it.
      Assert.Equal(0, Yak(home, "install", "SamplePlugIn", "1.2.3", "--source", _f.Source).Code);
      Assert.True(Directory.Exists(Path.Combine(PackageFolder(home), "SamplePlugIn", "1.2.3")));
      // An unknown name exits 1 and names the package on stderr.
      var missing = Yak(home, "install", "nosuch", "--source", _f.Source);
      Assert.Equal(1, missing.Code);
      Assert.Contains("Package 'nosuch' not found", missing.Err);
    }

    [Fact]
    public void Install_of_a_local_file_then_list()
    {
      var home = _f.Home(null);
      // A local .yak path needs no --source, and list reports what is installed under this HOME.
      Assert.Equal(0, Yak(home, "install", Path.Combine(_f.Packages, "sampleplugin-1.2.3-any-rh8_5.yak")).Code);
      Assert.Contains("SamplePlugIn (1.2.3)", Yak(home, "list").Out);
      // A path to a file that does not exist fails.
      Assert.NotEqual(0, Yak(home, "install", Path.Combine(_f.Work, "missing-1.0.0-any-any.yak")).Code);
    }

    [Fact]
    public void Uninstall_removes_packages_whatever_the_case()
    {
      var home = _f.Home(null);
      // These installs are setup, so their exit codes are not checked here.
      Yak(home, "install", Path.Combine(_f.Packages, "sampleplugin-1.2.3-any-rh8_5.yak"));
      Yak(home, "install", Path.Combine(_f.Packages, "sample-gha-2.0.0-beta-any-rh8_5.yak"));
      // Both names differ in case from the installed SamplePlugIn and Sample-Gha, and one call
      // removes both.
      Assert.Equal(0, Yak(home, "uninstall", "sampleplugin", "SAMPLE-GHA").Code);
      // No package folder may remain once both are uninstalled.
      Assert.Empty(Directory.GetDirectories(PackageFolder(home)));
    }

    [Fact]
    public void Cache_indexes_a_folder_that_then_serves_search_and_install()
    {
      // A copy is used because cache writes into the folder it runs in.
      var folder = _f.NewFolder();
      foreach (var file in Directory.GetFiles(_f.Packages))
        File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
      var home = _f.Home(null);
      Assert.Equal(0, YakFixture.Run(home, folder, "cache").Code);
      // cache must leave at least one file besides the .yak packages, and that file is what lets
      // the folder serve as a source.
      Assert.NotEmpty(Directory.GetFiles(folder).Except(Directory.GetFiles(folder, "*.yak")));

      // The folder path works as --source for both search and install.
      Assert.Contains("SamplePlugIn (1.3.0, 1.2.3)", Yak(home, "search", "--all", "--source", folder).Out);
      Assert.Equal(0, Yak(home, "install", "sampleplugin", "1.2.3", "--source", folder).Code);
      Assert.True(Directory.Exists(Path.Combine(PackageFolder(home), "SamplePlugIn", "1.2.3")));
      // A source folder that does not exist makes search exit 1.
      Assert.Equal(1, Yak(home, "search", "--source", Path.Combine(folder, "missing")).Code);
    }

    [Fact]
    public void Yank_hides_a_version_until_unyanked_and_only_for_owners()
    {
      var owner = _f.Home("owner@example.com");
      // A user who does not own the package cannot yank it.
      Assert.Equal(1, Yak(_f.Home("other@example.com"), "yank", "SamplePlugIn", "1.2.3", "--source", _f.Source).Code);
      Assert.Equal(0, Yak(owner, "yank", "SamplePlugIn", "1.2.3", "--source", _f.Source).Code);
      // The newline right after 1.3.0 proves 1.2.3 is no longer listed for SamplePlugIn.
      Assert.Contains("SamplePlugIn (1.3.0)\n", Yak(owner, "search", "--all", "--source", _f.Source).Out);
      // Unyank restores the shared server to the state other tests expect.
      Assert.Equal(0, Yak(owner, "unyank", "SamplePlugIn", "1.2.3", "--source", _f.Source).Code);
      Assert.Contains("SamplePlugIn (1.3.0, 1.2.3)", Yak(owner, "search", "--all", "--source", _f.Source).Out);
    }

    [Fact]
    public void Owner_list_add_and_remove()
    {
      var owner = _f.Home("owner@example.com");
      // The owner adds a second owner and then removes it, which leaves Sample-Gha as other tests
      // find it.
      Assert.Equal(0, Yak(owner, "owner", "add", "Sample-Gha", "friend@example.com", "--source", _f.Source).Code);
      Assert.Contains("<friend@example.com>", Yak(owner, "owner", "list", "Sample-Gha", "--source", _f.Source).Out);
      Assert.Equal(0, Yak(owner, "owner", "remove", "Sample-Gha", "friend@example.com", "--source", _f.Source).Code);
      var list = Yak(owner, "owner", "list", "Sample-Gha", "--source", _f.Source);
      Assert.Contains("<owner@example.com>", list.Out);
      Assert.DoesNotContain("friend", list.Out);
      // Listing owners without a token exits 1.
      Assert.Equal(1, Yak(_f.Home(null), "owner", "list", "Sample-Gha", "--source", _f.Source).Code);
    }

    [Fact]
    public void Login_caches_the_token_or_shows_it_and_refuses_a_wrong_state()
    {
      var home = _f.Home(null);
      // Passed into yak's environment. The login output check shows this is the user the sign-in
      // step reports.
      var env = new Dictionary<string, string> { ["YAK_SIGNIN_EMAIL"] = "login@example.com" };
      var login = YakFixture.Run(home, _f.Work, env, "login", "--source", _f.Source);
      Assert.Equal(0, login.Code);
      Assert.Contains($"Logged in as login@example.com on {_f.Source}", login.Out);
      // A normal login caches the token at .config/yak/token under HOME.
      Assert.True(File.Exists(Path.Combine(home, ".config", "yak", "token")));

      // --ci prints the key instead of reporting a login.
      var ci = YakFixture.Run(_f.Home(null), _f.Work, env, "login", "--ci", "--source", _f.Source);
      Assert.Contains("Your API key is:", ci.Out);
      Assert.DoesNotContain("Logged in", ci.Out);

      // A state value that does not match makes login exit 1.
      env["YAK_SIGNIN_STATE"] = "forged";
      Assert.Equal(1, YakFixture.Run(_f.Home(null), _f.Work, env, "login", "--source", _f.Source).Code);
    }
  }
}
