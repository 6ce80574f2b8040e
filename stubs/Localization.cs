// Stand-in for Unity's Localization package: one string table that the game fills. A missing key
// answers with "No translation found", as Unity's does.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization
{
    public class Locale
    {
    }
}

namespace UnityEngine.Localization.Tables
{
    public struct TableEntryReference
    {
        public string Key;

        public static implicit operator TableEntryReference(string key)
        {
            return new TableEntryReference { Key = key };
        }
    }
}

namespace UnityEngine.Localization.Settings
{
    public enum FallbackBehavior
    {
        UseProjectSettings,
    }

    public static class LocalizationSettings
    {
        public static LocalizedStringDatabase StringDatabase { get; } = new();
    }

    public class LocalizedStringDatabase
    {
        // The game's string table in the current language: key, text.
        public Dictionary<string, string> Table { get; } = new();

        public string GetLocalizedString(TableEntryReference tableEntryReference, Locale locale,
            FallbackBehavior fallbackBehavior, Il2CppReferenceArray<Il2CppSystem.Object> arguments)
        {
            return Table.TryGetValue(tableEntryReference.Key, out string text)
                ? text
                : $"No translation found for '{tableEntryReference.Key}'";
        }
    }
}
