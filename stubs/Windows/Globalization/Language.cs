/*
 * Stand-in for Windows.Globalization.Language: a language named by its BCP-47 tag.
 */
namespace Windows.Globalization;

public sealed class Language
{
    public Language(string languageTag)
    {
        if (string.IsNullOrWhiteSpace(languageTag))
            throw new ArgumentException("The language tag is not valid.", nameof(languageTag));
        LanguageTag = languageTag;
    }

    public string LanguageTag { get; }
}
