using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;

namespace Yak.Inspectors
{
  /// <summary>
  /// Reads a plug-in assembly's metadata without loading or running it: the assembly attributes,
  /// the host SDK it references and the string literals of simple property getters.
  /// </summary>
  public abstract class AssemblyInspector : IInspector
  {
    static readonly string[] _windows_only_references = { "System.Windows.Forms", "PresentationFramework", "PresentationCore", "WindowsBase" };

    protected AssemblyInspector(string path)
    {
      Filename = path;
    }

    public string Filename { get; }

    protected MetadataReader Metadata { get; private set; }
    PEReader _pe;

    public InspectionInfo Inspect()
    {
      var name = Path.GetFileName(Filename);
      try
      {
        using (var stream = File.OpenRead(AssemblyPath()))
        using (_pe = new PEReader(stream))
        {
          if (!_pe.HasMetadata)
            throw new InspectionException($"{name} is not a .NET assembly");
          Metadata = _pe.GetMetadataReader();
          var info = new InspectionInfo { Filename = name };
          ReadAssembly(info);
          Inspect(info);
          return info;
        }
      }
      catch (Exception e) when (e is BadImageFormatException || e is IOException || e is InvalidOperationException)
      {
        throw new InspectionException($"Could not inspect {name}: {e.Message}", e);
      }
    }

    /// <summary>The file that holds the assembly; a bundle folder overrides this.</summary>
    protected virtual string AssemblyPath() => Filename;

    /// <summary>Fills what is particular to this kind of plug-in.</summary>
    protected abstract void Inspect(InspectionInfo info);

    void ReadAssembly(InspectionInfo info)
    {
      var assembly = Metadata.GetAssemblyDefinition();
      var attributes = new Dictionary<string, string>();
      foreach (var handle in assembly.GetCustomAttributes())
      {
        var attribute = Metadata.GetCustomAttribute(handle);
        var type = AttributeTypeName(attribute);
        var args = attribute.DecodeValue(new StringTypeProvider()).FixedArguments;
        if (type == "AssemblyMetadataAttribute" && args.Length == 2)
          attributes["Metadata:" + args[0].Value] = args[1].Value as string;
        else if (args.Length == 1 && args[0].Value is string value)
          attributes[type] = value;
      }
      string Get(string key) => attributes.TryGetValue(key, out var v) && !string.IsNullOrWhiteSpace(v) ? v : null;

      info.Name = Get("AssemblyTitleAttribute") ?? Metadata.GetString(assembly.Name);
      // The SDK appends "+<commit>" to the informational version; the package version leaves it out.
      info.Version = Get("AssemblyInformationalVersionAttribute")?.Split('+')[0] ?? assembly.Version.ToString();
      info.Description = Get("AssemblyDescriptionAttribute");
      info.Authors = Get("AssemblyCompanyAttribute") is string company ? new List<string> { company } : null;
      info.Url = Get("Metadata:Url") ?? Get("Metadata:RepositoryUrl");
      info.License = Get("Metadata:License");
      if (Guid.TryParse(Get("GuidAttribute"), out var id))
        info.Id = id;

      var references = Metadata.AssemblyReferences.Select(r => Metadata.GetAssemblyReference(r))
        .ToDictionary(r => Metadata.GetString(r.Name), r => r.Version);
      var host = references.TryGetValue("RhinoCommon", out var v1) ? v1 : references.TryGetValue("Grasshopper", out var v2) ? v2 : null;
      info.RhinoVersion = host == null ? null : new System.Version(host.Major, host.Minor);
      info.IsGrasshopper2PlugIn = references.ContainsKey("Grasshopper2");
      var framework = Get("TargetFrameworkAttribute") ?? "";
      info.Platform = framework.Contains("-windows") || _windows_only_references.Any(references.ContainsKey)
        ? Platform.Windows : Platform.Any;
    }

    string AttributeTypeName(CustomAttribute attribute)
    {
      if (attribute.Constructor.Kind == HandleKind.MemberReference)
      {
        var parent = Metadata.GetMemberReference((MemberReferenceHandle)attribute.Constructor).Parent;
        if (parent.Kind == HandleKind.TypeReference)
          return Metadata.GetString(Metadata.GetTypeReference((TypeReferenceHandle)parent).Name);
      }
      else if (attribute.Constructor.Kind == HandleKind.MethodDefinition)
      {
        var type = Metadata.GetMethodDefinition((MethodDefinitionHandle)attribute.Constructor).GetDeclaringType();
        return Metadata.GetString(Metadata.GetTypeDefinition(type).Name);
      }
      return null;
    }

    /// <summary>The name of a type's base type, as written in this assembly.</summary>
    protected string BaseTypeName(TypeDefinition type)
    {
      var handle = type.BaseType;
      if (handle.IsNil)
        return null;
      if (handle.Kind == HandleKind.TypeReference)
        return Metadata.GetString(Metadata.GetTypeReference((TypeReferenceHandle)handle).Name);
      if (handle.Kind == HandleKind.TypeDefinition)
        return Metadata.GetString(Metadata.GetTypeDefinition((TypeDefinitionHandle)handle).Name);
      return null;
    }

    /// <summary>
    /// The first string literal that a type's property getter loads, as in
    /// <c>get =&gt; "text"</c> or <c>get =&gt; new Guid("...")</c>; null when there is none.
    /// </summary>
    protected string GetterLiteral(TypeDefinition type, string property)
    {
      foreach (var handle in type.GetMethods())
      {
        var method = Metadata.GetMethodDefinition(handle);
        if (Metadata.GetString(method.Name) != "get_" + property || method.RelativeVirtualAddress == 0)
          continue;
        var il = _pe.GetMethodBody(method.RelativeVirtualAddress).GetILBytes();
        // ldstr (0x72) takes a user-string token, whose table byte is 0x70.
        for (int i = 0; i + 4 < il.Length; i++)
        {
          if (il[i] == 0x72 && il[i + 4] == 0x70)
            return Metadata.GetUserString(MetadataTokens.UserStringHandle(BitConverter.ToInt32(il, i + 1) & 0xFFFFFF));
        }
      }
      return null;
    }

    /// <summary>Decodes attribute arguments of simple types; enums are read as int.</summary>
    class StringTypeProvider : ICustomAttributeTypeProvider<Type>
    {
      public Type GetPrimitiveType(PrimitiveTypeCode typeCode) => typeCode switch
      {
        PrimitiveTypeCode.String => typeof(string),
        PrimitiveTypeCode.Boolean => typeof(bool),
        _ => typeof(int),
      };
      public Type GetSystemType() => typeof(Type);
      public Type GetSZArrayType(Type elementType) => elementType.MakeArrayType();
      public Type GetTypeFromDefinition(MetadataReader reader, TypeDefinitionHandle handle, byte rawTypeKind) => typeof(int);
      public Type GetTypeFromReference(MetadataReader reader, TypeReferenceHandle handle, byte rawTypeKind) => typeof(int);
      public Type GetTypeFromSerializedName(string name) => typeof(Type);
      public PrimitiveTypeCode GetUnderlyingEnumType(Type type) => PrimitiveTypeCode.Int32;
      public bool IsSystemType(Type type) => type == typeof(Type);
    }
  }
}
