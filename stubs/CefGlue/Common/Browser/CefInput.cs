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

public sealed class CefContextMenuParams { }

public sealed class CefKeyEvent
{
    public CefKeyEventType EventType { get; set; }
    public CefEventFlags Modifiers { get; set; }
    public int WindowsKeyCode { get; set; }
}
