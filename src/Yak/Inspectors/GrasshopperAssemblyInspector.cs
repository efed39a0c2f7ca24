namespace Yak.Inspectors
{
  /// <summary>
  /// Inspects a .gha: the assembly info class (a GH_AssemblyInfo) names the plug-in, and each
  /// component class declares its id in its ComponentGuid getter.
  /// </summary>
  public class GrasshopperAssemblyInspector : AssemblyInspector
  {
    public GrasshopperAssemblyInspector(string path) : base(path) { }

    protected override void Inspect(InspectionInfo info)
    {
      info.ComponentIds = new List<Guid>();
      foreach (var handle in Metadata.TypeDefinitions)
      {
        var type = Metadata.GetTypeDefinition(handle);
        if (BaseTypeName(type) == "GH_AssemblyInfo")
        {
          info.Name = GetterLiteral(type, "Name") ?? info.Name;
          info.Version = GetterLiteral(type, "Version") ?? info.Version;
          info.Description = GetterLiteral(type, "Description") ?? info.Description;
          if (GetterLiteral(type, "AuthorName") is string author)
            info.Authors = new List<string> { author };
          if (Guid.TryParse(GetterLiteral(type, "Id"), out var id))
            info.Id = id;
        }
        else if (Guid.TryParse(GetterLiteral(type, "ComponentGuid"), out var component))
        {
          info.ComponentIds.Add(component);
        }
      }
      if (info.Id == Guid.Empty)
        throw new InspectionException($"No assembly info with an Id found in {info.Filename}");
    }
  }
}
