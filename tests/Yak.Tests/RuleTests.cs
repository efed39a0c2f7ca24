/*
 * Calls yak's helper and inspector types directly, without starting a process or a server. The
 * tests cover version parsing, normalising and ordering, and distribution tags and how they read
 * back from file names. They also cover manifest validation, manifest upgrade and reading, and
 * inspection of the sample plug-in builds. The inspection tests use only YakFixture's static
 * sample paths, so they need the samples built but not the fixture's server.
 */
using Xunit;
using Yak.Helpers;
using Yak.Inspectors;

namespace Yak.Tests
{
  /// <summary>The rules that spec, build, push and search rest on.</summary>
  public class RuleTests
  {
    /// <summary>
    /// Normalising fills missing parts and drops build metadata, while ToString keeps the input as
    /// given. For example, "0.1-pre" becomes "0.1.0-pre", and "1.0.0-rc.1+win" becomes
    /// "1.0.0-rc.1". Both are prereleases.
    /// </summary>
    [Theory]
    [InlineData("1.2.3", "1.2.3", false)]
    [InlineData("0.1-pre", "0.1.0-pre", true)]
    [InlineData("8.5.24072.13001", "8.5.24072.13001", false)]
    [InlineData("1.0.0-rc.1+win", "1.0.0-rc.1", true)]
    public void Versions_parse_and_normalise(string input, string normalised, bool prerelease)
    {
      Assert.True(VersionNumber.TryParse(input, out VersionNumber version));
      Assert.Equal(normalised, version.ToNormalisedString());
      Assert.Equal(prerelease, version.IsPrerelease);
      Assert.Equal(input, version.ToString());
    }

    [Fact]
    public void Versions_keep_the_package_suffix_unless_asked_and_refuse_nonsense()
    {
      // The string overload returns the normalised text and keeps a +suffix unless ignorePkgSuffix
      // is set. On failure it returns the input unchanged.
      Assert.True(VersionNumber.TryParse("1.0+pkg", out string kept));
      Assert.Equal("1.0.0+pkg", kept);
      Assert.True(VersionNumber.TryParse("1.0+pkg", out string dropped, ignorePkgSuffix: true));
      Assert.Equal("1.0.0", dropped);
      Assert.False(VersionNumber.TryParse("$version", out string unchanged));
      Assert.Equal("$version", unchanged);
      // Four numeric parts are accepted, as the 8.5.24072.13001 row shows, but five are refused.
      Assert.False(VersionNumber.TryParse("1.2.3.4.5", out VersionNumber _));
    }

    [Fact]
    public void Versions_order_numerically_with_prereleases_first()
    {
      // The order is numeric rather than textual: 1.9.0 comes before 1.10.0, and beta.2 before
      // beta.10. Every prerelease of 1.0.0 comes before 1.0.0 itself.
      var ordered = new[] { "1.10.0", "1.9.0", "1.0.0-beta.2", "1.0.0", "1.0.0-beta.10", "1.0.0-alpha" }
        .Select(v => { VersionNumber.TryParse(v, out VersionNumber n); return n; }).OrderBy(n => n).Select(n => n.ToString());
      Assert.Equal(new[] { "1.0.0-alpha", "1.0.0-beta.2", "1.0.0-beta.10", "1.0.0", "1.9.0", "1.10.0" }, ordered);
    }

    [Theory]
    [InlineData("win", "8", "win-rh8")]
    [InlineData("mac", "8.5", "mac-rh8_5")]
    [InlineData("any", "any", "any-any")]
    public void Tags_name_the_file_and_read_back_from_it(string platform, string rhino, string tag)
    {
      // The host version becomes rh plus the version with the dot turned into an underscore, so
      // 8.5 gives rh8_5 and "any" stays any. Reading the file name restores both strings.
      Assert.True(DistributionTag.TryParseRhinoVersion(rhino, out var version));
      Assert.Equal(tag, new DistributionTag(Platform.Parse(platform), version).ToString());
      var read = Distribution.FromFilename($"marmoset-3.2.1-{tag}.yak");
      Assert.Equal(platform, read.PlatformString);
      Assert.Equal(rhino, read.RhinoVersionString);
    }

    [Fact]
    public void Tags_refuse_bad_host_versions_and_platforms()
    {
      // A word and a three-part host version are both refused, and so is an unknown platform.
      Assert.False(DistributionTag.TryParseRhinoVersion("eight", out _));
      Assert.False(DistributionTag.TryParseRhinoVersion("8.5.1", out _));
      Assert.False(Platform.TryParse("linux", out _));
      // A file name with no tag reads back as host version "any".
      Assert.Equal("any", Distribution.FromFilename("marmoset-3.2.1.yak").RhinoVersionString);
    }

    [Fact]
    public void Manifests_list_what_is_wrong()
    {
      var manifest = new Manifest { Name = "bad name", Version = "one", Url = "example" };
      Assert.False(manifest.IsValid());
      // Every problem gets its own message, not just the first, and the message for a field starts
      // with the field's name.
      Assert.Equal(5, manifest.Messages.Count);
      Assert.Contains(manifest.Messages, m => m.StartsWith("version:"));
      // Name, version, at least one author and a description are enough to pass.
      Assert.True(new Manifest { Name = "ok", Version = "1.0", Authors = new List<string> { "A" }, Description = "d" }.IsValid());
    }

    [Fact]
    public void Manifests_upgrade_the_deprecated_author_and_refuse_unreadable_yaml()
    {
      // The old single author is moved to the front of authors. Upgrade reports true when it
      // changed something and false when called again.
      var manifest = Manifest.FromStream(new MemoryStream("name: x\nauthor: Old Style\nauthors: [New]\n"u8.ToArray()));
      Assert.True(manifest.Upgrade());
      Assert.Equal(new[] { "Old Style", "New" }, manifest.Authors);
      Assert.DoesNotContain("author:", manifest.ToString());
      Assert.False(manifest.Upgrade());
      // Unparseable YAML is reported as InvalidDataException, and a missing file as
      // FileNotFoundException.
      Assert.Throws<InvalidDataException>(() => Manifest.FromStream(new MemoryStream("name: [unclosed"u8.ToArray())));
      Assert.Throws<FileNotFoundException>(() => Manifest.FromFile(Path.Combine(Path.GetTempPath(), "none", "manifest.yml")));
    }

    [Fact]
    public void Plug_ins_are_read_from_their_metadata()
    {
      // Given the sample's folder, the inspector finds the .rhp there. The id it reads is the
      // assembly Guid attribute in SamplePlugIn.cs, and its host version 8.5 yields the tag
      // any-rh8_5.
      var info = Content.GetInspector(Path.GetDirectoryName(YakFixture.SampleRhp)).Inspect();
      Assert.Equal("SamplePlugIn", info.Name);
      Assert.Equal("1.2.3", info.Version);
      Assert.Equal(new[] { "Sample Author" }, info.Authors);
      Assert.Equal("https://example.com/sample", info.Url);
      Assert.Equal(new Guid("6f1f4b5a-3a59-4d8e-9a55-1c1d6c0f2a11"), info.Id);
      Assert.Equal(new System.Version(8, 5), info.RhinoVersion);
      Assert.Equal("any-rh8_5", DistributionTag.FromInspectionInfo(info).ToString());
    }

    [Fact]
    public void Grasshopper_assemblies_give_their_id_and_components()
    {
      // Given the .gha file itself, the inspector reads its values from SampleInfo's overrides and
      // one id for each component.
      var info = Content.GetInspector(YakFixture.SampleGha).Inspect();
      Assert.Equal("Sample Gha", info.Name);
      Assert.Equal("2.0.0-beta", info.Version);
      Assert.Equal(new Guid("0d9c3e1a-7b1f-4c55-8a2e-5b3f9e6d4c21"), info.Id);
      Assert.Equal(new[] { new Guid("a4c2b8e0-1d3f-4e6a-9b7c-2f5d8e1a3c64") }, info.ComponentIds);
    }

    [Fact]
    public void Content_without_a_plug_in_has_no_inspector_and_broken_files_throw()
    {
      // A folder without a plug-in gives a null inspector. A .rhp that is not an assembly still
      // gets an inspector, but Inspect throws InspectionException.
      var dir = Directory.CreateTempSubdirectory().FullName;
      File.WriteAllText(Path.Combine(dir, "readme.txt"), "text");
      Assert.Null(Content.GetInspector(dir));
      File.WriteAllText(Path.Combine(dir, "broken.rhp"), "not an assembly");
      Assert.Throws<InspectionException>(() => Content.GetInspector(dir).Inspect());
      Directory.Delete(dir, true);
    }
  }
}
