/*
 * Empty plug-in whose assembly guid the inspection test expects as its id.
 */
[assembly: System.Runtime.InteropServices.Guid("6f1f4b5a-3a59-4d8e-9a55-1c1d6c0f2a11")]

namespace SampleRhp
{
  public class SamplePlugIn : Rhino.PlugIns.PlugIn
  {
  }
}
