namespace Yak.Cli
{
  /// <summary>Console output by level; Debug lines show only with --debug.</summary>
  static class Log
  {
    public static void Write(string message) => Console.WriteLine(message);

    public static void Debug(string message)
    {
      if (Program.Debug)
        Colored(Console.Out, ConsoleColor.DarkGray, "DEBUG: " + message);
    }

    public static void Warn(string message) => Colored(Console.Out, ConsoleColor.Yellow, "Warning: " + message);

    public static void Error(string message) => Colored(Console.Error, ConsoleColor.Red, "Error: " + message);

    public static void Fatal(string message, Exception exception) =>
      Colored(Console.Error, ConsoleColor.Red, $"{message}: {exception}");

    static void Colored(TextWriter writer, ConsoleColor color, string message)
    {
      try
      {
        Console.ForegroundColor = color;
        writer.WriteLine(message);
      }
      finally
      {
        Console.ResetColor();
      }
    }
  }
}
