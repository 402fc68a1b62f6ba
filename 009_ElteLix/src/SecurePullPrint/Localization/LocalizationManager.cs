/*
 * Keeps the latest resource set from the cloud in one shared instance and resolves message keys
 * against it through a fallback chain, then fills {Name} placeholders. SaveResource replaces the
 * whole set, and later FormatMessage and LastModified calls read that replacement.
 */
using System;
using System.Collections.Generic;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.SecurePullPrint.Localization
{
    /// <summary>
    /// Holds the resource set last synchronized from the cloud and formats messages from it. A key
    /// missing for the locale falls back to its language, then to "en", then to the built-in
    /// default text given with the key.
    /// </summary>
    public class LocalizationManager
    {
        private static readonly Dictionary<string, string> DefaultTexts = new Dictionary<string, string>
        {
            { PrintScout.SetupGuide_ShortCut.Key, PrintScout.SetupGuide_ShortCut.DefaultText },
            { PrintScout.DesktopApp_Shortcut.Key, PrintScout.DesktopApp_Shortcut.DefaultText }
        };

        private LocalizationResourceSet _resourceSet;

        public static LocalizationManager Default { get; } = new LocalizationManager();

        public DateTimeOffset? LastModified => _resourceSet?.LastModified;

        public void SaveResource(LocalizationResourceSet resourceSet)
        {
            _resourceSet = resourceSet;
            Logger.Log("[LocalizationManager.SaveResource] {0} locales, last modified {1}", resourceSet?.Resources?.Count ?? 0, resourceSet?.LastModified);
        }

        public string FormatMessage(string key, string locale, IDictionary<string, string> parameters)
        {
            // For "de-DE" this tries "de-DE", then "de", then "en". A null locale goes straight to
            // "en".
            var text = Lookup(key, locale) ?? Lookup(key, locale?.Split('-')[0]) ?? Lookup(key, "en");
            if (text == null)
            {
                DefaultTexts.TryGetValue(key, out text);
            }

            // The last resort is the key itself, so the result is never null.
            text = text ?? key;
            if (parameters != null)
            {
                foreach (var p in parameters)
                {
                    // Plain text replacement: a placeholder with no matching parameter stays in
                    // the text as written.
                    text = text.Replace("{" + p.Key + "}", p.Value);
                }
            }

            return text;
        }

        private string Lookup(string key, string locale)
        {
            if (locale == null || _resourceSet?.Resources == null)
                return null;

            foreach (var entry in _resourceSet.Resources)
            {
                // Scanning the entries lets a locale match while ignoring case, so "de-de" finds
                // "de-DE".
                if (string.Equals(entry.Key, locale, StringComparison.OrdinalIgnoreCase) && entry.Value != null && entry.Value.TryGetValue(key, out var text))
                    return text;
            }

            return null;
        }
    }
}
