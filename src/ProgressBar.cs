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
      var text = $"{Math.Clamp(value, 0, 1):P0}";
      lock (this)
      {
        Console.Write(new string('\b', _shown.Length) + text.PadRight(_shown.Length));
        _shown = text.PadRight(_shown.Length);
      }
    }

    public void Dispose()
    {
    }
  }
}
