/*
 * Starts the package server on a free loopback port, then builds the sample packages by running
 * yak spec and build. Once the server answers, it pushes every package as the owner user. Run
 * starts yak with a given HOME, working directory and extra environment, and returns the exit code
 * and both streams. xunit creates one instance for the "jobs" collection, and Dispose kills the
 * server and deletes Work.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Yak.Tests
{
  /// <summary>
  /// Runs the built yak as a user does, each call with its own HOME, against the stand-in package
  /// server on 127.0.0.1; pushes the sample packages that the remote jobs use.
  /// </summary>
  public class YakFixture : IDisposable
  {
    /// <summary>
    /// Found by walking up from the test binaries to the first folder that holds src/yak.csproj.
    /// </summary>
    public static readonly string Root = FindRoot();
    /// <summary>
    /// BaseDirectory ends in bin/&lt;configuration&gt;/net10.0/, so after trimming the separator
    /// its parent is the configuration, for example Debug. The server and samples are then looked
    /// up in that same configuration.
    /// </summary>
    static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name;
    readonly Process _server;

    /// <summary>
    /// Every folder the tests make lives below this one, and Dispose deletes it.
    /// </summary>
    public string Work { get; } = Directory.CreateTempSubdirectory("yak-tests-").FullName;
    public string Source { get; }
    /// <summary>Packages built by yak itself: SamplePlugIn 1.2.3 and 1.3.0, Sample-Gha 2.0.0-beta.</summary>
    public string Packages => Path.Combine(Work, "packages");

    public YakFixture()
    {
      var port = FreePort();
      Source = $"http://127.0.0.1:{port}/";
      // The server keeps its data under Work/server, so it starts empty on every run.
      _server = Process.Start(new ProcessStartInfo("dotnet")
      {
        ArgumentList = { Path.Combine(Root, "stubs", "PackageServer", "bin", Configuration, "net10.0", "PackageServer.dll"),
          "--urls", Source.TrimEnd('/'), "--data", Path.Combine(Work, "server") },
        WorkingDirectory = Work,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
      });
      // Reading the redirected pipes keeps the server from blocking when a pipe buffer fills.
      _server.BeginOutputReadLine();
      _server.BeginErrorReadLine();

      Directory.CreateDirectory(Packages);
      // The builds need no server, so they run while the server starts, and only the pushes wait
      // for it.
      BuildPackage(SampleRhp, "1.2.3");
      BuildPackage(SampleRhp, "1.3.0");
      BuildPackage(SampleGha, null);

      WaitForServer();
      // Every push must exit 0, or the fixture fails and no job test runs.
      var owner = Home("owner@example.com");
      foreach (var file in Directory.GetFiles(Packages, "*.yak"))
        Assert.Equal(0, Run(owner, Work, "push", file, "--source", Source).Code);
    }

    public static string SampleRhp => Sample("SampleRhp", "SampleRhp.rhp");
    public static string SampleGha => Sample("SampleGha", "SampleGha.gha");

    /// <summary>
    /// The sample projects must already be built in the same configuration as the tests.
    /// </summary>
    static string Sample(string project, string file) =>
      Path.Combine(Root, "tests", "samples", project, "bin", Configuration, "net10.0", file);

    /// <summary>A folder holding a copy of the plug-in, its manifest.yml made by `yak spec`.</summary>
    public string SpecFolder(string plugin)
    {
      var dir = NewFolder();
      File.Copy(plugin, Path.Combine(dir, Path.GetFileName(plugin)));
      Assert.Equal(0, Run(Home(null), dir, "spec").Code);
      // spec leaves a placeholder url for the author to fill in.
      var manifest = Path.Combine(dir, "manifest.yml");
      // Any line starting with url: is replaced, which is needed because build and push need a
      // usable url.
      File.WriteAllLines(manifest, File.ReadAllLines(manifest).Select(l => l.StartsWith("url:") ? "url: https://example.com/" : l));
      return dir;
    }

    void BuildPackage(string plugin, string version)
    {
      var dir = SpecFolder(plugin);
      // With a null version the manifest's version from the assembly is kept. Otherwise --version
      // overrides it, which gives the two SamplePlugIn versions.
      var result = version == null ? Run(Home(null), dir, "build") : Run(Home(null), dir, "build", "--version", version);
      Assert.Equal(0, result.Code);
      // The packages are moved into Packages, where the push loop and the job tests look for them.
      foreach (var file in Directory.GetFiles(dir, "*.yak"))
        File.Move(file, Path.Combine(Packages, Path.GetFileName(file)));
    }

    /// <summary>
    /// The N format gives 32 hex digits with no hyphens, so every call makes a distinct folder.
    /// </summary>
    public string NewFolder() => Directory.CreateDirectory(Path.Combine(Work, Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>A new HOME; with an email, it holds the token that `yak login` caches for that user.</summary>
    public string Home(string email)
    {
      // Without an email the HOME is an empty folder and yak finds no token.
      var home = NewFolder();
      if (email != null)
      {
        Directory.CreateDirectory(Path.Combine(home, ".config", "yak"));
        File.WriteAllText(Path.Combine(home, ".config", "yak", "token"), Token(email));
      }
      return home;
    }

    /// <summary>The unsigned token that the sign-in stand-in issues.</summary>
    public static string Token(string email)
    {
      // Base64url without padding: trailing '=' is dropped, and '+' and '/' become '-' and '_'.
      string Encode(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
      // The token has three dot-separated parts: a header with alg none, a payload with email and
      // name, and an empty signature after the final dot.
      return Encode("{\"alg\":\"none\"}") + "." + Encode($"{{\"email\":\"{email}\",\"name\":\"{email}\"}}") + ".";
    }

    public static Result Run(string home, string cwd, params string[] args) => Run(home, cwd, null, args);

    /// <summary>Starts yak as `dotnet yak.dll`; the sign-in stand-in stands first on PATH.</summary>
    public static Result Run(string home, string cwd, IDictionary<string, string> env, params string[] args)
    {
      var start = new ProcessStartInfo("dotnet")
      {
        WorkingDirectory = cwd,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
      };
      start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "yak.dll"));
      foreach (var arg in args)
        start.ArgumentList.Add(arg);
      // HOME isolates each call's token, config and installs. XDG_CONFIG_HOME is removed so an
      // inherited value cannot move config lookups out of this HOME.
      start.Environment["HOME"] = home;
      start.Environment.Remove("XDG_CONFIG_HOME");
      // The signin folder is put first so it is found before any other program of the same name on
      // PATH.
      start.Environment["PATH"] = Path.Combine(Root, "stubs", "signin") + Path.PathSeparator + start.Environment["PATH"];
      // Extra variables are applied last, so they override anything set above.
      foreach (var pair in env ?? new Dictionary<string, string>())
        start.Environment[pair.Key] = pair.Value;
      using (var process = Process.Start(start))
      {
        // Both streams are read concurrently before waiting, so a full pipe cannot stall yak while
        // the test waits for it to exit.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // After 120 seconds the whole process tree is killed. The second WaitForExit lets the exit
        // code and both reads complete.
        if (!process.WaitForExit(120000))
          process.Kill(true);
        process.WaitForExit();
        return new Result(process.ExitCode, output.Result, error.Result);
      }
    }

    void WaitForServer()
    {
      using (var http = new HttpClient())
        for (var i = 0; ; i++)
        {
          try
          {
            // Polls /packages until it answers. The filter catches tries 0 through 99, 300 ms
            // apart (about 30 seconds), and the failure of try 100 propagates.
            http.GetStringAsync(Source + "packages").Wait();
            return;
          }
          catch (AggregateException) when (i < 100)
          {
            Thread.Sleep(300);
          }
        }
    }

    internal static int FreePort()
    {
      // Port 0 lets the system pick a free loopback port, which is read back and released so that
      // a server can bind it.
      var listener = new TcpListener(IPAddress.Loopback, 0);
      listener.Start();
      var port = ((IPEndPoint)listener.LocalEndpoint).Port;
      listener.Stop();
      return port;
    }

    static string FindRoot()
    {
      var dir = new DirectoryInfo(AppContext.BaseDirectory);
      while (!File.Exists(Path.Combine(dir.FullName, "src", "yak.csproj")))
        dir = dir.Parent;
      return dir.FullName;
    }

    public void Dispose()
    {
      // Kills the server's process tree and waits for it to exit before deleting Work.
      _server.Kill(true);
      _server.WaitForExit();
      Directory.Delete(Work, true);
    }
  }

  /// <summary>
  /// Exit code, stdout and stderr of one yak run.
  /// </summary>
  public record Result(int Code, string Out, string Err);

  /// <summary>
  /// Binds YakFixture to the "jobs" collection so one instance serves every test in it.
  /// </summary>
  [CollectionDefinition("jobs")]
  public class JobCollection : ICollectionFixture<YakFixture> { }
}
