/*
 * Lets P/Invoke find the native libraries that ship beside the program: a library name that the
 * runtime cannot resolve is looked up in the program folder and its runtimes/<rid>/native folder,
 * as given, with a .so suffix, or as lib<name>.so.
 */
using System.Runtime.InteropServices;
using System.Runtime.Loader;

namespace Xilium.CefGlue.BrowserProcess.Helpers;

public static class NativeLibsLoader
{
    private static int _installed;

    /// <summary>
    /// Installs the lookup once; later calls do nothing.
    /// </summary>
    public static void Install()
    {
        if (Interlocked.Exchange(ref _installed, 1) == 1)
            return;

        var folders = new[]
        {
            AppContext.BaseDirectory,
            Path.Combine(AppContext.BaseDirectory, "runtimes", RuntimeInformation.RuntimeIdentifier, "native"),
        };
        AssemblyLoadContext.Default.ResolvingUnmanagedDll += (_, name) =>
        {
            foreach (var folder in folders)
            {
                foreach (var file in new[] { name, name + ".so", "lib" + name + ".so" })
                {
                    var path = Path.Combine(folder, file);
                    if (File.Exists(path) && NativeLibrary.TryLoad(path, out var handle))
                        return handle;
                }
            }
            return IntPtr.Zero;
        };
    }
}
