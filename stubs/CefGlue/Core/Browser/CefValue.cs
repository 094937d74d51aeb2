// Stand-in for CEF's CefDictionaryValue (browser side): reading back what a preference holds.
namespace Xilium.CefGlue;

public sealed partial class CefDictionaryValue
{
    public bool HasKey(string key) => Items.ContainsKey(key);
    public bool GetBool(string key) => Items.TryGetValue(key, out var v) && v is true;
    public double GetDouble(string key) => Items.TryGetValue(key, out var v) && v is double d ? d : 0;
}
