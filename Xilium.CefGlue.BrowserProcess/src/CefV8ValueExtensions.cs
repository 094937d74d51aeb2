/*
 * Reads typed values out of script object properties. Each getter fetches the named property once
 * and returns null when the object or the property is missing. It returns the value only when its
 * script type matches, converting between numeric kinds where the method allows. The mapping array
 * getter walks the elements in index order and builds a list. Untrack removes a value from object
 * tracking and returns it for inline use. No getter throws on a type mismatch, so a null result
 * alone cannot tell a missing property from a wrong-typed one.
 */
namespace Xilium.CefGlue.BrowserProcess
{
    /// <summary>
    /// Provides extension methods for <see cref="CefV8Value"/> to simplify object property access.
    /// </summary>
    public static class CefV8ValueExtensions
    {
        /// <summary>
        /// Retrieves an integer property value from the specified V8 object.
        /// </summary>
        /// <remarks>This method attempts to convert the property value to an integer if it is of a compatible numeric type, such
        /// as int, uint, or double.</remarks>
        /// <param name="obj">The V8 object from which to retrieve the property value.</param>
        /// <param name="name">The name of the property to retrieve.</param>
        /// <returns>The integer value of the property if it exists and can be converted; otherwise, null.</returns>
        public static int? GetIntProperty(this CefV8Value obj, string name)
        {
            // A null obj short-circuits to null without any call, so chained lookups such as
            // obj.GetObjectProperty(a).GetIntProperty(b) return null at the first missing link;
            // every getter below starts the same way.
            var value = obj?.GetValue(name);
            if (value == null)
                return null;

            // The checks run int, then uint, then double. A double is truncated toward zero, so
            // 3.9 gives 3 and -3.9 gives -3. Strings and booleans give null even when they hold
            // digits.
            if (value.IsInt)
                return value.GetIntValue();
            if (value.IsUInt)
                return (int)value.GetUIntValue();
            if (value.IsDouble)
                return (int)value.GetDoubleValue();
            return null;
        }

        /// <summary>
        /// Retrieves the unsigned integer value of the specified property from the given V8 object.
        /// </summary>
        /// <param name="obj">The V8 object from which to retrieve the property value. Can be null.</param>
        /// <param name="name">The name of the property to retrieve. Cannot be null or empty.</param>
        /// <returns>The unsigned integer value of the property if it exists and is of unsigned integer type; otherwise, null.</returns>
        public static uint? GetUIntProperty(this CefV8Value obj, string name)
        {
            var value = obj?.GetValue(name);
            if (value == null)
                return null;

            // Only a value that reports IsUInt is accepted. A value that reports only IsInt or
            // IsDouble yields null here, unlike GetIntProperty and GetDoubleProperty.
            if (value.IsUInt)
                return value.GetUIntValue();

            return null;
        }

        /// <summary>
        /// Retrieves the value of a numeric property from the specified V8 object as a double-precision floating-point
        /// number.
        /// </summary>
        /// <param name="obj">The V8 object from which to retrieve the property value.</param>
        /// <param name="name">The name of the property to retrieve. Cannot be null or empty.</param>
        /// <returns>A double containing the property value if it exists and is numeric; otherwise, <see langword="null" />.</returns>
        public static double? GetDoubleProperty(this CefV8Value obj, string name)
        {
            var value = obj?.GetValue(name);
            if (value == null)
                return null;

            // Int and uint values widen to double without loss, so 7 becomes 7.0. This accepts the
            // same numeric kinds as GetIntProperty but keeps fractions.
            if (value.IsInt)
                return value.GetIntValue();
            if (value.IsUInt)
                return value.GetUIntValue();
            if (value.IsDouble)
                return value.GetDoubleValue();

            return null;
        }

        /// <summary>
        /// Retrieves the string value of a specified property from the given V8 object.
        /// </summary>
        /// <param name="obj">The V8 object from which to retrieve the property value.</param>
        /// <param name="name">The name of the property whose string value is to be retrieved. Cannot be null or empty.</param>
        /// <returns>The string value of the specified property if it exists and is a string; otherwise, <see langword="null"/>.</returns>
        public static string GetStringProperty(this CefV8Value obj, string name)
        {
            var value = obj?.GetValue(name);
            if (value == null)
                return null;

            // A number or boolean is not converted to text; it gives null.
            if (value.IsString)
                return value.GetStringValue();

            return null;
        }

        /// <summary>
        /// Retrieves the array value associated with the specified property name from the given V8 object.
        /// </summary>
        /// <remarks>Use this method to safely obtain an array property from a V8 object, avoiding exceptions if the property is
        /// missing or not an array.</remarks>
        /// <param name="obj">The V8 object from which to retrieve the array property.</param>
        /// <param name="name">The name of the property to retrieve the array from.</param>
        /// <returns>A CefV8Value representing the array if the specified property exists and is an array; otherwise, null.</returns>
        public static CefV8Value GetArrayProperty(this CefV8Value obj, string name)
        {
            var value = obj?.GetValue(name);
            if (value == null)
                return null;

            // Only IsArray decides; the returned value is the property value itself, so elements
            // are then read through it.
            if (value.IsArray)
                return value;

            return null;
        }

        /// <summary>
        /// Retrieves a property value from a CEF V8 object that is an array buffer.
        /// </summary>
        /// <remarks>If the specified property does not exist or is not an array buffer, the method returns <see
        /// langword="null"/>. This method is useful for safely extracting array buffer properties from a CefV8Value
        /// object.</remarks>
        /// <param name="obj">The CEF V8 object from which to retrieve the property.</param>
        /// <param name="name">The name of the property to retrieve. Cannot be <see langword="null"/> or empty.</param>
        /// <returns>A CefV8Value representing the array buffer property if it exists; otherwise, <see langword="null"/>.</returns>
        public static CefV8Value GetArrayBufferProperty(this CefV8Value obj, string name)
        {
            var value = obj?.GetValue(name);
            if (value == null)
                return null;

            // The buffer value is returned whole; its bytes are not read here.
            if (value.IsArrayBuffer)
                return value;

            return null;
        }

        /// <summary>
        /// Retrieves an array property from the specified V8 object and maps each element using the provided mapping
        /// function.
        /// </summary>
        /// <remarks>The array is enumerated in its existing order. If the specified property does not exist or is not
        /// an array, the method returns null.</remarks>
        /// <typeparam name="T">The type to which each element of the array property will be mapped.</typeparam>
        /// <param name="obj">The V8 object from which to retrieve the array property. Must not be null.</param>
        /// <param name="name">The name of the array property to retrieve. Must not be null or empty.</param>
        /// <param name="map">A function that converts each element of the array from CefV8Value to type T. Must not be null.</param>
        /// <returns>A list of type T containing the mapped elements of the array property, or null if the property does not exist
        /// or is not an array.</returns>
        public static List<T> GetArrayProperty<T>(this CefV8Value obj, string name, Func<CefV8Value, T> map)
        {
            var value = obj?.GetValue(name);
            if (value == null)
                return null;

            if (value.IsArray)
            {
                var result = new List<T>();
                // Length is read once before the loop, so the list has exactly that many entries.
                // An empty array returns an empty list, not null, which lets callers tell an empty
                // array from a missing one.
                var length = value.GetArrayLength();

                for (int i = 0; i < length; i++)
                {
                    var item = value.GetValue(i);
                    // Each element goes to map unchecked, so map must handle undefined, null or
                    // wrong-typed elements. Whatever map returns, including null, is added. An
                    // exception from map leaves this method and the partial list is discarded.
                    result.Add(map(item));
                }
                return result;
            }

            return null;
        }

        /// <summary>
        /// Reads an array property of integers; elements that are not integers are left out. Null
        /// when the property is missing or not an array.
        /// </summary>
        public static int[]? GetIntArrayProperty(this CefV8Value obj, string name)
        {
            return obj.GetArrayProperty(name, value => value.IsInt ? (int?)value.GetIntValue() : null)?
                .Where(value => value.HasValue).Select(value => value!.Value).ToArray();
        }

        /// <summary>
        /// Retrieves the boolean value of a specified property from a given V8 object.
        /// </summary>
        /// <param name="obj">The V8 object from which to retrieve the property. Can be null, in which case the method returns null.</param>
        /// <param name="name">The name of the property to retrieve. Cannot be null or empty.</param>
        /// <returns>A nullable bool containing the property's value if it exists and is a boolean; otherwise, null.</returns>
        public static bool? GetBoolProperty(this CefV8Value obj, string name)
        {
            var value = obj?.GetValue(name);
            if (value == null)
                return null;

            // There is no truthiness conversion: 0, 1 or a string give null, not false or true.
            if (value.IsBool)
                return value.GetBoolValue();

            return null;
        }

        /// <summary>
        /// Retrieves the object value of a specified property from a CefV8Value instance.
        /// </summary>
        /// <param name="obj">The CefV8Value instance from which to retrieve the property. Must not be null.</param>
        /// <param name="name">The name of the property to retrieve. Cannot be null or empty.</param>
        /// <returns>A CefV8Value representing the requested property if it exists and is an object; otherwise, null.</returns>
        public static CefV8Value GetObjectProperty(this CefV8Value obj, string name)
        {
            var value = obj?.GetValue(name);
            if (value == null)
                return null;

            // The property value itself is returned, so further Get...Property calls can be
            // chained on it; a number or string gives null.
            if (value.IsObject)
                return value;

            return null;
        }

        /// <summary>
        /// Retrieves the value of a function property from the specified V8 object, if it exists and is a function.
        /// </summary>
        /// <remarks>Use this method to safely retrieve a function property from a CefV8Value object without risking
        /// exceptions or type errors. The returned CefV8Value can be invoked as a JavaScript function if
        /// available.</remarks>
        /// <param name="obj">The CefV8Value instance from which to retrieve the property. Must not be null.</param>
        /// <param name="name">The name of the function property to retrieve. Cannot be null or empty.</param>
        /// <returns>A CefV8Value representing the function property if it exists and is a function; otherwise, null.</returns>
        public static CefV8Value GetFunctionProperty(this CefV8Value obj, string name)
        {
            var value = obj?.GetValue(name);
            if (value == null)
                return null;

            // Only a callable value passes, so a null result means there is nothing to invoke
            // under that name.
            if (value.IsFunction)
                return value;

            return null;
        }
        
        /// <summary>
        /// Stops tracking a <see cref="CefV8Value"/>; the caller MUST wrap it in using block
        /// </summary>
        public static CefV8Value Untrack(this CefV8Value obj)
        {
            // A null obj skips the tracker and passes straight through. The same instance is
            // returned so the call fits inline in a using statement.
            if (obj is not null) CefObjectTracker.Untrack(obj);

            return obj;
        }
    }
}
