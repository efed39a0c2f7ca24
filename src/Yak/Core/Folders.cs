namespace Yak.Core
{
  /// <summary>Where installed packages live: packages/&lt;major&gt;.0 under the user's or the machine's data folder.</summary>
  public static class Folders
  {
    public static string DefaultUserPackageFolder => PackageFolder(Environment.SpecialFolder.ApplicationData);

    public static string DefaultMachinePackageFolder => PackageFolder(Environment.SpecialFolder.CommonApplicationData);

    static string PackageFolder(Environment.SpecialFolder root) =>
      Path.Combine(Environment.GetFolderPath(root, Environment.SpecialFolderOption.DoNotVerify), "yak", "packages", $"{RhinoBuildConstants.MAJOR_VERSION}.0");
  }
}
