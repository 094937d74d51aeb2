namespace Xilium.CefGlue.Common.Shared.Helpers;

/// <summary>
///     Remembers that the renderer died while the NDI runtime was loaded, so the next start does
///     not load it again until the page re-arms it. The marks are files, so they outlive the
///     renderer that set them and are read by the host process: the renderer marks a session
///     active, the host turns a mark left by a crashed renderer into the tripped state.
/// </summary>
public sealed class NdiCrashGuard {
  public static NdiCrashGuard Shared { get; } = new(Path.Combine(Path.GetTempPath(), "brarono-ndi-guard"));

  private const string ActivePrefix = "active-";
  private readonly string directory;

  public NdiCrashGuard(string directory) {
    this.directory = directory;
  }

  private string TrippedPath => Path.Combine(directory, "tripped");

  /// <summary>A renderer crashed during an NDI session and nobody re-armed since.</summary>
  public bool Tripped => File.Exists(TrippedPath);

  /// <summary>Sets a mark for one session; null when the mark could not be written.</summary>
  public string? MarkActive() {
    try {
      Directory.CreateDirectory(directory);
      var mark = Path.Combine(directory, $"{ActivePrefix}{Environment.ProcessId}-{Guid.NewGuid():N}");
      File.WriteAllText(mark, DateTime.UtcNow.ToString("O"));
      return mark;
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
      return null;
    }
  }

  /// <summary>Clears a session's mark; a null mark (dry run, failed write) is nothing to clear.</summary>
  public static void MarkInactive(string? mark) {
    if (mark != null)
      TryDelete(mark);
  }

  /// <summary>The page turned the output off and on again: the next start may load the runtime.</summary>
  public void Rearm() => TryDelete(TrippedPath);

  /// <summary>
  ///     At host start no renderer runs, so any active mark is left from a run that ended as a
  ///     whole (killed, powered off) and is not a renderer crash.
  /// </summary>
  public void ClearLeftovers() {
    foreach (var mark in ActiveMarks())
      TryDelete(mark);
  }

  /// <summary>Trips the guard when the crashed renderer held an active mark; true when it did.</summary>
  public bool RecordRendererCrash() {
    var marks = ActiveMarks();
    if (marks.Length == 0)
      return false;
    try {
      File.WriteAllText(TrippedPath, DateTime.UtcNow.ToString("O"));
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
      return false;
    }
    foreach (var mark in marks)
      TryDelete(mark);
    return true;
  }

  private string[] ActiveMarks() {
    try {
      return Directory.Exists(directory) ? Directory.GetFiles(directory, ActivePrefix + "*") : [];
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
      return [];
    }
  }

  private static void TryDelete(string path) {
    try {
      File.Delete(path);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
    }
  }
}
