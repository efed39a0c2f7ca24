/*
 * Parses the global options, then hands the remaining arguments to a command object found by
 * reflection. Main first records --debug in the static Debug flag and hooks a process-wide handler
 * for unhandled exceptions. It then looks the command name up in a dictionary built from the
 * concrete ICommand classes in the assembly. The arguments handed on still start with the command
 * name, so each command parses its own usage line. 'help' and 'version' are handled here by
 * re-entering Main with the matching docopt flag.
 */
using DocoptNet;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System;
using Yak.Cli.Commands;
using Yak.Helpers;

namespace Yak.Cli
{
    class Program
    {
        /// <summary>
        /// Built at type initialisation; reading _human_version here does not depend on field
        /// order, because a const needs no run-time initialisation.
        /// </summary>
        public static readonly string Version = GetVersionString();
        internal static readonly ProductHeaderValue _cli_product_info = new ProductHeaderValue("yak_cli");
        const string usage =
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

        internal static bool Debug { get; private set; }
        const string _human_version = "0.20.0";

        static int Main(string[] args)
        {
            // Options-first parsing stops matching options at the command word, so a --debug
            // placed after it is left in <args> and is looked for there too.
            var arguments = new Docopt().Apply(usage, args, true, $"Yak {Version}", true, exit: true);
            Debug = arguments["--debug"].IsTrue || args.Contains("--debug");
            // Strips --debug wherever it appears, so command usage strings need not declare it;
            // the first element stays the command name, which each command's own usage line
            // expects.
            var cmdargs = args.Where(a => a != "--debug").ToArray();

            AppDomain.CurrentDomain.UnhandledException += Unhandler;

            var command_types = GetCommandTypes();

            var command = (string)arguments["<command>"].Value;
            if (command_types.ContainsKey(command))
            {
                return command_types[command].Execute(cmdargs);
            }
            else if (command == "help")
            {
                if (cmdargs.Length > 1)
                {
                    // cmdargs[0] is 'help', so 'yak help push' runs the push command with just
                    // --help.
                    if (command_types.ContainsKey(cmdargs[1]))
                        return command_types[cmdargs[1]].Execute(new[] { "--help" });
                    else
                        Console.WriteLine("No manual entry for yak-" + cmdargs[1]);
                }
                else
                {
                    return Main(new[] { "--help" });
                }
            }
            else if (command == "version")
            {
                return Main(new[] { "--version" });
            }
            else
            {
                Console.WriteLine($"{command} is not a yak command. See 'yak --help'.");
            }

            return 1;
        }

        /// <summary>
        /// Keys one instance of each concrete ICommand class, made through its parameterless
        /// constructor, by its Name; when two classes report the same Name, the first one
        /// enumerated wins.
        /// </summary>
        private static Dictionary<string, ICommand> GetCommandTypes()
        {
            var types = new Dictionary<string, ICommand>();
            IEnumerable<Type> types_enum;
            try
            {
                types_enum = Assembly.GetExecutingAssembly().GetTypes()
                    .Where(t => t.IsClass && !t.IsAbstract && typeof(ICommand).IsAssignableFrom(t));
            }
            catch (ReflectionTypeLoadException e)
            {
                // The exception still carries the types that did load, with nulls in place of
                // failures, so the loadable commands stay available.
                types_enum = e.Types
                    .Where(t => t != null && t.IsClass && !t.IsAbstract && typeof(ICommand).IsAssignableFrom(t));
            }
            foreach (var type in types_enum)
            {
                var cmd = (ICommand)Activator.CreateInstance(type);
                if (!types.ContainsKey(cmd.Name))
                {
                    types[cmd.Name] = cmd;
                }
            }
            return types;
        }

        private static string GetVersionString()
        {
            string human = _human_version;

            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                string file = asm.GetName().Version?.ToString();
                string info = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                string full = asm.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;
                if (info?.StartsWith("Rhino") == true && full != null && full != file)
                {
                    human += $" ({file}), {info} ({full})";
                }
                else
                {
                    human += $" ({file})";
                }
            }
            catch (Exception)
            {
                // ignored
            }

            return human;
        }

        /// <summary>
        /// The blank line breaks off any partly written output line; exit code 128 keeps a crash
        /// distinct from the 1 that Main returns for a bad command.
        /// </summary>
        private static void Unhandler(object sender, UnhandledExceptionEventArgs args)
        {
            Exception e = (Exception)args.ExceptionObject;

            Console.WriteLine();
            Log.Fatal("An unexpected error occurred", e);
            Environment.Exit(128);
        }
    }
}
