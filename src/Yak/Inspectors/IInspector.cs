namespace Yak.Inspectors
{
  /// <summary>Reads what a piece of package content says about itself.</summary>
  public interface IInspector
  {
    /// <summary>The inspected file.</summary>
    string Filename { get; }

    /// <summary>Throws InspectionException when the file can't be read.</summary>
    InspectionInfo Inspect();
  }

  public class InspectionInfo
  {
    public string Name { get; set; }
    public string Version { get; set; }
    public List<string> Authors { get; set; }
    public string Description { get; set; }
    public string License { get; set; }
    public string Url { get; set; }
    public Guid Id { get; set; }
    public List<Guid> ComponentIds { get; set; }
    public bool IsGrasshopper2PlugIn { get; set; }
    public bool IsMacRhpBundle { get; set; }
    public string Filename { get; set; }
    public Platform Platform { get; set; }

    /// <summary>The host version the content was built against (major.minor), or null.</summary>
    public System.Version RhinoVersion { get; set; }
  }

  public class InspectionException : Exception
  {
    public InspectionException(string message, Exception inner = null) : base(message, inner) { }
  }
}
