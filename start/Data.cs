// The data assets the scenes use: the English string table and the locale.
using System.IO;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

public static class Data
{
    private static bool _loaded;

    public static string Folder => Path.Combine(System.AppContext.BaseDirectory, "Data");

    /// <summary>Registers the English locale and its UI table (Data/strings.en.tsv: key, tab, text).</summary>
    public static void LoadLocalization()
    {
        if (_loaded) return;
        _loaded = true;
        var english = Locale.CreateLocale("en");
        english.LocaleName = "English";
        LocalizationSettings.Locales.Add(english);
        var table = UnityEngine.ScriptableObject.CreateInstance<StringTable>();
        table.TableCollectionName = "UI";
        table.LocaleIdentifier = english.Identifier;
        foreach (var line in File.ReadAllLines(Path.Combine(Folder, "strings.en.tsv")))
        {
            int tab = line.IndexOf('\t');
            if (tab <= 0 || line.StartsWith("#")) continue;
            table.entries[line.Substring(0, tab)] = line.Substring(tab + 1).Replace("\\n", "\n");
        }
        LocalizationSettings.StringDatabase.AddTable(table);
    }
}
