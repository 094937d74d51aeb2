/*
 * Resolves the app's "~/" paths against its data folder and back.
 */
namespace Xilium.CefGlue.Common.Shared.Helpers;

public interface IPathFormatter
{
    /// <summary>The folder "~/" stands for.</summary>
    string BasePath { get; }

    /// <summary>"~/x" becomes the full path of x under <see cref="BasePath"/>.</summary>
    string FormatPath(string filepath);

    string ToRelativePath(string absolutePath);
}
