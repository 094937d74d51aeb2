/*
 * State of one container being deserialized: its value, the current property, and the type of
 * element to read next.
 */
using System.Text.Json.Serialization.Metadata;
using Xilium.CefGlue.Common.Shared.Serialization;

namespace Xilium.CefGlue.Common.Shared.Serialization.State;

internal interface IDeserializerState
{
    object Value { get; }

    void SetCurrentPropertyName(string value);

    JsonTypeInfo CurrentElementTypeInfo { get; }

    void SetCurrentElementValue(object value);
}
