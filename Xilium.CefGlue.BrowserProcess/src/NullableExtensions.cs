/*
 * Turns an absent value into a failure: both overloads return the value when present and otherwise
 * throw a plain Exception carrying the given message, one for nullable structs and one for
 * reference types.
 */
namespace Xilium.CefGlue.BrowserProcess;

public static class NullableExtensions
{
    /// <summary>
    /// Gets the value of a nullable struct or throws an exception if it is null
    /// </summary>
    public static T GetValueOrFail<T>(this T? nullable, string message) where T : struct =>
        nullable ?? throw new Exception(message);

    /// <summary>
    /// Gets the value of a nullable class or throws an exception if it is null.  
    /// </summary>
    public static T GetValueOrFail<T>(this T nullable, string message)
        where T : class =>
        nullable ?? throw new Exception(message);
}
