/*
 * The renderer's path formatter: "~/x" (or "~\x") is x under the app data folder given to
 * Initialize, and back. Other paths are taken as they are. Before Initialize the base path is
 * empty, so "~/x" stays relative and nothing counts as inside the data folder.
 */
using System.IO;

namespace Xilium.CefGlue.BrowserProcess.Bridges;

public class PathFormatter : IPathFormatter
{
    public static PathFormatter Instance { get; private set; } = new PathFormatter("");

    public static void Initialize(string basePath)
    {
        Instance = new PathFormatter(basePath);
    }

    public PathFormatter(string basePath)
    {
        BasePath = basePath ?? "";
    }

    public string BasePath { get; }

    public string FormatPath(string filepath)
    {
        if (string.IsNullOrEmpty(filepath))
            return filepath;
        if (filepath == "~")
            return BasePath;
        if (filepath.StartsWith("~/") || filepath.StartsWith("~\\"))
            return Path.Combine(BasePath, filepath.Substring(2));
        return filepath;
    }

    public string ToRelativePath(string absolutePath)
    {
        if (string.IsNullOrEmpty(BasePath))
            return absolutePath;
        var relative = Path.GetRelativePath(BasePath, absolutePath);
        // A path outside the data folder keeps its absolute form.
        if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar) || Path.IsPathRooted(relative))
            return absolutePath;
        return "~/" + relative.Replace(Path.DirectorySeparatorChar, '/');
    }
}
