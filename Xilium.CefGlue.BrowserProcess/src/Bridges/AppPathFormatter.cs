using System;
using System.IO;

namespace Xilium.CefGlue.BrowserProcess.Bridges
{
    public class AppPathFormatter : IPathFormatter
    {
        private readonly IPathFormatter mainAppFormatter;
        private readonly string appId;
        private readonly bool sandboxed;

        public AppPathFormatter(string appId, IPathFormatter mainAppFormatter, bool sandboxed = false)
        {
            this.mainAppFormatter = mainAppFormatter;
            this.appId = appId;
            this.sandboxed = sandboxed;
        }

        public string BasePath => Path.Combine(mainAppFormatter.BasePath, "apps", appId);

        public string FormatPath(string filepath)
        {
            if (sandboxed)
            {
                return FormatPathConfined(filepath);
            }

            // Rooted paths and (~~/) paths are resolved by the parent formatter, so in this mode
            // they are not limited to the app folder.
            if (Path.IsPathRooted(filepath))
            {
                return mainAppFormatter.FormatPath(filepath);
            }
            else if (filepath.StartsWith("~~/"))
            {
                // Dropping the first '~' turns (~~/x) into (~/x) for the parent formatter.
                return mainAppFormatter.FormatPath(filepath.Substring(1));
            }
            else
            {
                if (filepath.StartsWith("~/") || filepath.StartsWith("./"))
                {
                    filepath = filepath.Substring(2);
                }

                // For example, with app id "abc", the input (./data.json) becomes
                // (~/apps/abc/data.json).
                return mainAppFormatter.FormatPath("~/apps/" + appId + "/" + filepath);
            }
        }

        /// <summary>
        /// Resolves <paramref name="filepath"/> strictly inside this app's own folder. Absolute paths and
        /// the (~~/) shorthand are refused, (~/) and (./) are stripped, and any result outside
        /// <c>apps/&lt;appId&gt;</c> is refused.
        /// </summary>
        private string FormatPathConfined(string filepath)
        {
            if (Path.IsPathRooted(filepath) || filepath.StartsWith("~~/"))
            {
                throw new UnauthorizedAccessException("App storage is sandboxed; path escapes the app folder: " + filepath);
            }

            if (filepath.StartsWith("~/") || filepath.StartsWith("./"))
            {
                filepath = filepath.Substring(2);
            }

            string fullBase = Path.GetFullPath(BasePath);
            char sep = Path.DirectorySeparatorChar;
            // The separator is appended so that a sibling such as apps/abc2 does not match the
            // prefix of apps/abc.
            string basePrefix = fullBase.EndsWith(sep.ToString()) ? fullBase : fullBase + sep;

            // GetFullPath collapses (..) segments before the prefix test, so (../other) under
            // apps/abc resolves to apps/other and is refused.
            string full = Path.GetFullPath(Path.Combine(fullBase, filepath));
            // An input that resolves to the app folder itself is accepted. The comparison keeps
            // case, so a sibling whose id differs only in case (apps/Abc) is not inside.
            if (!string.Equals(full, fullBase, StringComparison.Ordinal)
                && !(full + sep).StartsWith(basePrefix, StringComparison.Ordinal))
            {
                throw new UnauthorizedAccessException("App storage is sandboxed; path escapes the app folder: " + filepath);
            }

            return full;
        }

        public string ToRelativePath(string absolutePath)
        {
            return mainAppFormatter.ToRelativePath(absolutePath);
        }
    }
}
