/*
 * Grasshopper sample read by the inspection and build tests: the assembly info gives name,
 * version, description, author and id, and one component gives its own guid.
 */
using System;
using Grasshopper.Kernel;

namespace SampleGha
{
  public class SampleInfo : GH_AssemblyInfo
  {
    public override string Name => "Sample Gha";
    public override string Version => "2.0.0-beta";
    public override string Description => "Sample components";
    public override string AuthorName => "Gha Author";
    public override Guid Id => new Guid("0d9c3e1a-7b1f-4c55-8a2e-5b3f9e6d4c21");
  }

  public class SampleComponent : GH_Component
  {
    public override Guid ComponentGuid => new Guid("a4c2b8e0-1d3f-4e6a-9b7c-2f5d8e1a3c64");
  }
}
