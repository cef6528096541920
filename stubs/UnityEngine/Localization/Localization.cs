// Stand-in for Unity's Localization package (UnityEngine.Localization.*): locales, string tables
// filled by the start, asset tables, the selected locale with its change event, LocalizedAsset
// and LocalizeStringEvent.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public LocaleIdentifier(string code) { Code = code; }
        public string Code { get; }
        public CultureInfo CultureInfo => CultureInfo.GetCultureInfo(Code);
        public override string ToString() => Code;
    }

    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; set; }
        public string LocaleName { get => name; set => name = value; }
        public IFormatProvider Formatter { get; set; }
        public static Locale CreateLocale(string code)
        {
            var l = CreateInstance<Locale>();
            l.Identifier = new LocaleIdentifier(code);
            l.name = code;
            l.Formatter = CultureInfo.GetCultureInfo(code);
            return l;
        }
        public override string ToString() => LocaleName;
    }

    [Serializable]
    public class LocalizedReference
    {
        [field: SerializeField] public TableReference TableReference { get; set; }
        [field: SerializeField] public TableEntryReference TableEntryReference { get; set; }
    }

    [Serializable]
    public class LocalizedString : LocalizedReference
    {
        public string GetLocalizedString(params object[] args) =>
            LocalizationSettings.StringDatabase.GetLocalizedString(TableReference.TableCollectionName ?? LocalizationSettings.StringDatabase.DefaultTable, TableEntryReference, args);
        /// <summary>
        /// Subscribing does not call the handler, and the stub raises this event only through
        /// Refresh, which LocalizeStringEvent calls on a locale change. Unity's LocalizedString
        /// calls a new handler with the current string and raises the event itself after each
        /// locale change.
        /// </summary>
        public event Action<string> StringChanged;
        internal void Refresh() => StringChanged?.Invoke(GetLocalizedString());
    }

    [Serializable]
    public class LocalizedAsset<TObject> : LocalizedReference where TObject : Object
    {
        private Action<TObject> _changed;
        public event Action<TObject> AssetChanged
        {
            add
            {
                _changed += value;
                if (_changed != null && _changed.GetInvocationList().Length == 1) LocalizationSettings.SelectedLocaleChanged += OnLocale;
                value(LoadAsset());
            }
            remove
            {
                _changed -= value;
                if (_changed == null) LocalizationSettings.SelectedLocaleChanged -= OnLocale;
            }
        }
        private void OnLocale(Locale l) => _changed?.Invoke(LoadAsset());
        public TObject LoadAsset() => LocalizationSettings.AssetDatabase.GetLocalizedAsset<TObject>(TableReference, TableEntryReference);
    }
}

namespace UnityEngine.Localization.Tables
{
    [Serializable]
    public struct TableReference
    {
        [field: SerializeField] public string TableCollectionName { get; private set; }
        public static implicit operator TableReference(string name) => new TableReference { TableCollectionName = name };
        public override string ToString() => TableCollectionName;
    }
    [Serializable]
    public struct TableEntryReference
    {
        [field: SerializeField] public string Key { get; private set; }
        public static implicit operator TableEntryReference(string key) => new TableEntryReference { Key = key };
        public override string ToString() => Key;
    }

    public class StringTable : ScriptableObject
    {
        public readonly Dictionary<string, string> entries = new Dictionary<string, string>(StringComparer.Ordinal);
        public string TableCollectionName { get; set; }
        public LocaleIdentifier LocaleIdentifier { get; set; }
        public string GetValue(string key) => entries.TryGetValue(key, out var v) ? v : null;
    }
}

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings
    {
        private static Locale _selected;
        public static readonly List<Locale> Locales = new List<Locale>();
        public static event Action<Locale> SelectedLocaleChanged;
        public static LocalizedStringDatabase StringDatabase { get; } = new LocalizedStringDatabase();
        public static LocalizedAssetDatabase AssetDatabase { get; } = new LocalizedAssetDatabase();
        public static Locale SelectedLocale
        {
            get => _selected ?? Locales.FirstOrDefault();
            set
            {
                if (value == _selected) return;
                _selected = value;
                SelectedLocaleChanged?.Invoke(value);
            }
        }
        public static AvailableLocales AvailableLocales { get; } = new AvailableLocales();
    }

    public class AvailableLocales
    {
        public List<Locale> Locales => LocalizationSettings.Locales;
    }

    public class LocalizedStringDatabase
    {
        private readonly List<StringTable> _tables = new List<StringTable>();
        public string DefaultTable { get; set; } = "UI";
        public void AddTable(StringTable table) => _tables.Add(table);
        public StringTable GetTable(TableReference table, Locale locale = null)
        {
            string code = (locale ?? LocalizationSettings.SelectedLocale)?.Identifier.Code;
            string name = table.TableCollectionName ?? DefaultTable;
            return _tables.FirstOrDefault(t => t.TableCollectionName == name && t.LocaleIdentifier.Code == code)
                ?? _tables.FirstOrDefault(t => t.TableCollectionName == name);
        }
        public string GetLocalizedString(TableReference table, TableEntryReference entry, params object[] args)
        {
            string value = GetTable(table)?.GetValue(entry.Key);
            if (value == null) return $"No translation found for '{entry.Key}' in {table.TableCollectionName}";
            return args != null && args.Length > 0 ? string.Format(LocalizationSettings.SelectedLocale?.Formatter, value, args) : value;
        }
        public string GetLocalizedString(TableEntryReference entry, params object[] args) => GetLocalizedString(DefaultTable, entry, args);
    }

    public class LocalizedAssetDatabase
    {
        private readonly Dictionary<(string table, string entry, string locale), Object> _assets = new Dictionary<(string, string, string), Object>();
        public void Add(string table, string entry, string localeCode, Object asset) => _assets[(table, entry, localeCode)] = asset;
        public T GetLocalizedAsset<T>(TableReference table, TableEntryReference entry) where T : Object
        {
            string code = LocalizationSettings.SelectedLocale?.Identifier.Code;
            if (_assets.TryGetValue((table.TableCollectionName, entry.Key, code), out var a)) return a as T;
            return _assets.FirstOrDefault(p => p.Key.table == table.TableCollectionName && p.Key.entry == entry.Key).Value as T;
        }
    }
}

namespace UnityEngine.Localization.Components
{
    public class LocalizeStringEvent : MonoBehaviour
    {
        [field: SerializeField] public LocalizedString StringReference { get; set; } = new LocalizedString();
        [field: SerializeField] public Events.UnityEvent<string> OnUpdateString { get; set; } = new Events.UnityEvent<string>();
        private void OnEnable() { StringReference.StringChanged += Apply; Apply(StringReference.GetLocalizedString()); LocalizationSettings.SelectedLocaleChanged += Refresh; }
        private void OnDisable() { StringReference.StringChanged -= Apply; LocalizationSettings.SelectedLocaleChanged -= Refresh; }
        private void Refresh(Locale l) => StringReference.Refresh();
        private void Apply(string value) => OnUpdateString.Invoke(value);
    }
}

// LocalizedFontRole.cs imports this namespace; nothing of it is used, but a namespace is only
// seen through a type in it.
namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }
}
