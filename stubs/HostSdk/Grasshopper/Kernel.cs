// Stand-in for the Grasshopper SDK's base classes that a sample .gha derives from; they do nothing.
namespace Grasshopper.Kernel
{
  public abstract class GH_AssemblyInfo
  {
    public virtual string Name => null;
    public virtual string Version => null;
    public virtual string Description => null;
    public virtual string AuthorName => null;
    public abstract System.Guid Id { get; }
  }

  public abstract class GH_Component
  {
    public abstract System.Guid ComponentGuid { get; }
  }
}
