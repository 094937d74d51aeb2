/*
 * Holds one optional key–value pair of strings.
 */
namespace BraroNo.Avalonia;

public class TelemetryData
{
    public string? Key { get; set; }
    public string? Value { get; set; }
}
