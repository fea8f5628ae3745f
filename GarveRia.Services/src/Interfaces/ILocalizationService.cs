/*
 * Exposes the current language code, a lookup by key, and an attempt to translate source text that
 * reports success through its bool result and out value. A language switch is announced through
 * LanguageChanged.
 */
namespace GarveRia.Services.Interfaces;

public interface ILocalizationService
{
    string CurrentLanguage { get; }

    event EventHandler? LanguageChanged;

    string T(string key);

    bool TryTranslate(string source, out string translated);

    void SetLanguage(string languageCode);
}
