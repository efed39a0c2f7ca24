using System.IO.Compression;
using System.Text;

namespace Yak.Helpers
{
  public static class ZipHelper
  {
    /// <summary>
    /// Like ZipFile.CreateFromDirectory, but takes only the files whose path relative to the
    /// folder passes entryNameFilter.
    /// </summary>
    public static void CreateFromDirectory(string sourceDirectoryName, string destinationArchiveFileName,
      CompressionLevel compressionLevel, bool includeBaseDirectory, Encoding entryNameEncoding, Predicate<string> entryNameFilter)
    {
      var root = includeBaseDirectory ? Path.GetDirectoryName(Path.GetFullPath(sourceDirectoryName)) : sourceDirectoryName;
      var files = Directory.EnumerateFiles(sourceDirectoryName, "*", SearchOption.AllDirectories)
        .Select(f => Path.GetRelativePath(root, f).Replace('\\', '/'))
        .Where(name => entryNameFilter(name))
        .ToList();
      using (var zip = ZipFile.Open(destinationArchiveFileName, ZipArchiveMode.Create, entryNameEncoding))
      {
        foreach (var name in files)
          zip.CreateEntryFromFile(Path.Combine(root, name), name, compressionLevel);
      }
    }

    /// <summary>The archive's entries as an indented tree, folders before their files.</summary>
    public static string ZipArchiveToTree(string path)
    {
      var tree = new StringBuilder();
      var shown = new HashSet<string>();
      using (var zip = ZipFile.OpenRead(path))
      {
        foreach (var name in zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal))
        {
          var parts = name.TrimEnd('/').Split('/');
          for (int i = 0; i < parts.Length; i++)
          {
            var key = string.Join("/", parts.Take(i + 1));
            if (shown.Add(key))
              tree.AppendLine(new string(' ', 2 * i) + "├── " + parts[i] + (i < parts.Length - 1 ? "/" : ""));
          }
        }
      }
      return tree.ToString().TrimEnd();
    }
  }
}
