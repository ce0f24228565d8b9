// Stand-in for the Jotunn modding library's localization manager: it keeps each language's
// translations so that they can be read back.
using System;
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Entities
{
    public sealed class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> _languages = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public void AddTranslation(string language, Dictionary<string, string> translations)
        {
            Dictionary<string, string> known;
            if (!_languages.TryGetValue(language, out known)) _languages[language] = known = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> pair in translations) known[pair.Key] = pair.Value;
        }

        public IReadOnlyDictionary<string, string> GetTranslations(string language)
        {
            Dictionary<string, string> known;
            return _languages.TryGetValue(language, out known) ? known : new Dictionary<string, string>();
        }
    }
}

namespace Jotunn.Managers
{
    public sealed class LocalizationManager
    {
        private readonly CustomLocalization _localization = new CustomLocalization();

        public static LocalizationManager Instance { get; } = new LocalizationManager();

        /// <summary>The localization of the one mod this stand-in serves.</summary>
        public CustomLocalization GetLocalization() { return _localization; }
    }
}
