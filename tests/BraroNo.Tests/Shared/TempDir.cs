/*
 * Gives each test its own temporary folder, builds paths inside it, and deletes it recursively on
 * Dispose, ignoring IO errors.
 */
namespace BraroNo.Tests.Shared;

/// <summary>A fresh folder per test, removed afterwards.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("brarono-shared-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}
