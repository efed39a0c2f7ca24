// Stand-in for the host SDK's plug-in base class; it does nothing.
namespace Rhino.PlugIns
{
  public abstract class PlugIn
  {
  }
}
