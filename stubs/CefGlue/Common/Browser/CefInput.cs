// Stand-in for CefGlue's context-menu and keyboard types: what the browser control hands to the
// context-menu and keyboard handlers.
namespace Xilium.CefGlue;

public sealed class CefMenuModel
{
    private readonly List<(int Id, string Label)> _items = new();

    public int Count => _items.Count;

    public bool AddItem(int commandId, string label)
    {
        _items.Add((commandId, label));
        return true;
    }

    public string GetLabelAt(int index) => _items[index].Label;

    public bool Clear()
    {
        _items.Clear();
        return true;
    }
}

public sealed class CefContextMenuParams
{
    public int X { get; init; }
    public int Y { get; init; }
    public string PageUrl { get; init; }
    public string FrameUrl { get; init; }
}

public sealed class CefKeyEvent
{
    public CefKeyEventType EventType { get; set; }
    public CefEventFlags Modifiers { get; set; }
    public int WindowsKeyCode { get; set; }
    public int NativeKeyCode { get; set; }
    public bool IsSystemKey { get; set; }
    public char Character { get; set; }
    public char UnmodifiedCharacter { get; set; }
    public bool FocusOnEditableField { get; set; }
}
