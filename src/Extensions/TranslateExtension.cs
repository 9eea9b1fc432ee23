using System.Resources;

namespace TixView.Extensions;

/// <summary>
/// Busca TextKey en los textos de la app (Resources/Strings/AppResources.resx); una clave
/// desconocida se devuelve tal cual.
/// </summary>
[ContentProperty(nameof(TextKey))]
public class TranslateExtension : IMarkupExtension<string>
{
    private static readonly ResourceManager Resources =
        new("TixView.Resources.Strings.AppResources", typeof(TranslateExtension).Assembly);

    public string TextKey { get; set; } = string.Empty;

    public string ProvideValue(IServiceProvider? serviceProvider)
        => Resources.GetString(TextKey) ?? TextKey;

    object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider) => ProvideValue(serviceProvider);
}
