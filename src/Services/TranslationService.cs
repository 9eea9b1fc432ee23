/*
 * Looks up a localized string by key through TranslateExtension, outside XAML.
 */
using TixView.Extensions;

namespace TixView.Services;

public class TranslationService
{
    public string Translate(string textKey)
    {
        var extension = new TranslateExtension { TextKey = textKey };
        return extension.ProvideValue(null);
    }
}
