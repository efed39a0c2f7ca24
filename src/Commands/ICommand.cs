/*
 * Contract for every CLI subcommand: a name, plus an Execute that returns an exit code.
 */
namespace Yak.Cli.Commands
{
  interface ICommand
  {
    string Name { get; }

    int Execute(string[] args);
  }
}
