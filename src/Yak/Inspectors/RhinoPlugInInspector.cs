namespace Yak.Inspectors
{
  /// <summary>
  /// Inspects a .rhp plug-in: a .NET assembly, or a Mac bundle folder named *.rhp that holds
  /// one of the same name.
  /// </summary>
  public class RhinoPlugInInspector : AssemblyInspector
  {
    public RhinoPlugInInspector(string path) : base(path) { }

    bool IsBundle => Directory.Exists(Filename);

    protected override string AssemblyPath()
    {
      if (!IsBundle)
        return Filename;
      var name = Path.GetFileNameWithoutExtension(Filename);
      return Directory.EnumerateFiles(Filename, "*", SearchOption.AllDirectories)
        .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == name && (f.EndsWith(".dll") || f.EndsWith(".rhp")))
        ?? throw new InspectionException($"No {name}.dll or {name}.rhp found in {Path.GetFileName(Filename)}");
    }

    protected override void Inspect(InspectionInfo info)
    {
      if (IsBundle)
      {
        info.IsMacRhpBundle = true;
        info.Platform = Platform.Mac;
      }
    }
  }
}
