using Yak.Inspectors;

namespace Yak.Helpers
{
  public static class Content
  {
    /// <summary>
    /// An inspector for a .rhp or .gha file, or for the first one found in a folder (a .rhp
    /// before a .gha); null when there is none.
    /// </summary>
    public static IInspector GetInspector(string path)
    {
      if (path.EndsWith(".rhp", StringComparison.OrdinalIgnoreCase) && (File.Exists(path) || Directory.Exists(path)))
        return new RhinoPlugInInspector(path);
      if (path.EndsWith(".gha", StringComparison.OrdinalIgnoreCase) && File.Exists(path))
        return new GrasshopperAssemblyInspector(path);
      if (!Directory.Exists(path))
        return null;
      var found = Directory.EnumerateFileSystemEntries(path, "*.rhp", SearchOption.AllDirectories).OrderBy(p => p).FirstOrDefault()
        ?? Directory.EnumerateFiles(path, "*.gha", SearchOption.AllDirectories).OrderBy(p => p).FirstOrDefault();
      return found == null ? null : GetInspector(found);
    }
  }
}
