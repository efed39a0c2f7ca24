using System.Reflection;
using Yak.Cli.Commands;
using YamlDotNet.Core;

/// Disable 'Missing XML comment for publicly visible type or member'
#pragma warning disable CS1591
/// Disable warnings about mismatched XML param tags
#pragma warning disable CS1572, CS1573

namespace Yak.Cli
{
  internal class Program
  {
    public static readonly string Version = GetVersionString();

    internal static readonly ProductHeaderValue _cli_product_info = new ProductHeaderValue("yak_cli");
    internal static bool Debug { get; private set; }

    private const string usage =
@"usage: yak [--debug] <command> [<args>...]

Options:
    --debug   Print debug information (e.g. HTTP requests)

Examples:
    yak install marmoset
    yak build
    yak help push

The available yak commands are:
    build       Build a package using manifest and files in current directory
    install     Install a package from a server
    list        List all locally installed packages
    login       Log in to Rhino Accounts and cache OAuth token
    push        Push a package to a server
    search      Search for a package on the server
    spec        Generate a package manifest
    uninstall   Uninstall a package
    yank        Remove a version from the index
    owner       Manage package owners

See 'yak help <command>' to read about a specific subcommand.
";

    private const string _human_version = "0.19.1";
    static int Main(string[] args)
    {
      // optionsFirst stops option parsing at the command name, so the command's own flags pass
      // through untouched in <args>.
      var options = new DocoptNet.Docopt()
        .Apply(usage, args, help: true, version: $"Yak {Version}", optionsFirst: true, exit: true);

      Debug = options["--debug"].IsTrue;
      // The flag is stripped here because each command parses argv with its own usage, which does
      // not declare --debug.
      var argv = args.Where(a => a != "--debug").ToArray();

      AppDomain.CurrentDomain.UnhandledException += Unhandler;

      var commands = GetCommandTypes();
      var cmd = (string)options["<command>"].Value;
      if (commands.ContainsKey(cmd))
      {
        // argv[0] is the command name itself; commands receive it along with their arguments.
        return commands[cmd].Execute(argv);
      }

      else if (cmd == "help")
      {
        if (argv.Length > 1)
        {
          if (commands.ContainsKey(argv[1]))
          {
            // Shows that command's help; with exit: true its parser ends the process before
            // returning.
            return commands[argv[1]].Execute(new[] { "--help" });
          }
          else Console.WriteLine($"No manual entry for yak-{argv[1]}");
        }
        else return Main(new[] { "--help" });
      }

      else if (cmd == "version")
        return Main(new[] { "--version" });

      else Console.WriteLine($"{cmd} is not a yak command. See 'yak --help'.");

      // Reached for help on an unknown command and for unknown commands; the help and version
      // paths exit inside the parser first.
      return 1;
    }

    /// <summary>
    /// Returns a dictionary of yak commands. Command names are used as keys, and
    /// Command instances as values.
    /// </summary>
    static Dictionary<string, ICommand> GetCommandTypes()
    {
      var commands = new Dictionary<string, ICommand>();

      IEnumerable<Type> commandTypes;
      try
      {
        // Every concrete ICommand class in this assembly is picked up, so a new command needs only
        // to exist, with a parameterless constructor.
        commandTypes = Assembly.GetExecutingAssembly().GetTypes()
            .Where(t => t.IsClass && !t.IsAbstract && typeof(ICommand).IsAssignableFrom(t));
      }
      catch (ReflectionTypeLoadException re)
      {
        // If we encounter loader exceptions, use all classes that could be loaded which,
        // when filtered, match the constraints being searched for.
        commandTypes = re.Types
            .Where(t => t != null && t.IsClass && !t.IsAbstract && typeof(ICommand).IsAssignableFrom(t));
      }

      foreach (var t in commandTypes)
      {
        var command = (ICommand)Activator.CreateInstance(t);
        // On a duplicate Name the first type found wins and later ones are ignored.
        if (!commands.ContainsKey(command.Name))
          commands[command.Name] = command;
      }

      return commands;
    }

    static string GetVersionString()
    {
      var version = _human_version;
      try
      {
        var asm = Assembly.GetExecutingAssembly();
        var assemblyVersion = asm.GetName().Version?.ToString();

        var productInformation = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        var productVersion = asm.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;

        // The informational and file versions are appended only for Rhino-tagged builds whose file
        // version differs from the assembly version.
        if (productInformation?.StartsWith("Rhino") == true && (productVersion != null && productVersion != assemblyVersion))
        {
          version += $" ({assemblyVersion}), {productInformation} ({productVersion})";
        }
        else
        {
          version += $" ({assemblyVersion})";
        }
      }
      catch { }
      return version;
    }
    static void Unhandler(object sender, UnhandledExceptionEventArgs args)
    {
      var e = (Exception)args.ExceptionObject;
      Console.WriteLine();
      Log.Fatal("An unexpected error occurred", e);
      // Exit code 128 marks a crash, distinct from the 1 returned for ordinary command errors.
      Environment.Exit(128);
    }
  }
}
