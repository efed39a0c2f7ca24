namespace Yak.Cli
{
  /// <summary>Shows a percentage in place on the console while a transfer reports progress.</summary>
  class ProgressBar : IProgress<double>, IDisposable
  {
    string _shown = "";

    public void Report(double value)
    {
      if (Console.IsOutputRedirected)
        return;
      lock (this)
      {
        var text = $"{Math.Clamp(value, 0, 1):P0}".PadRight(_shown.Length);
        Console.Write(new string('\b', _shown.Length) + text);
        _shown = text;
      }
    }

    public void Dispose()
    {
    }
  }
}
