/*
 * Previews TextMeshPro font assets per language: each Refresh takes the profile at the selected
 * language's position, writes its strings into the assigned texts and reports which characters
 * each font cannot draw by itself. ApplyText filters the text one character at a time and records
 * unsupported code points in _missing, and AppendReport turns each font's set into one footer
 * line. Update runs Refresh only when _refreshPending has been set by OnEnable, OnValidate or the
 * F6/F7 keys, and ExecuteAlways lets this happen in edit mode too.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Reusable font preview. Enable one GameObject, switch the Inspector's
/// Language dropdown and use F6/F7 in Play mode to change languages.
/// </summary>
[ExecuteAlways]
[DisallowMultipleComponent]
public sealed class LanguageFontTester : MonoBehaviour
{
    /// <summary>
    /// Order matters: Refresh uses the numeric value as the index into both its names array and
    /// profiles, and Update wraps over exactly seven values.
    /// </summary>
    public enum Language
    {
        English,
        Russian,
        Spanish,
        French,
        German,
        SimplifiedChinese,
        Japanese
    }

    /// <summary>
    /// Strings for one panel; in character-set mode body is replaced by the probe and sample is
    /// emptied, while title is kept.
    /// </summary>
    [System.Serializable]
    public sealed class PanelSample
    {
        public string title;
        [TextArea(2, 5)] public string body;
        [TextArea(2, 5)] public string sample;
    }

    /// <summary>
    /// Target texts of one panel; any of them may be left null and is then skipped.
    /// </summary>
    [System.Serializable]
    public sealed class Panel
    {
        public TMP_Text title;
        public TMP_Text body;
        public TMP_Text sample;
    }

    /// <summary>
    /// Fonts and samples for one language. A null ordinary, paper, computer or small font blanks
    /// the texts it would fill and shows NO FONT in the report; a null computerHeading only lets
    /// the computer font draw the computer title.
    /// </summary>
    [System.Serializable]
    public sealed class Profile
    {
        public string code;
        public TMP_FontAsset ordinary;
        public TMP_FontAsset paper;
        public TMP_FontAsset computer;
        public TMP_FontAsset small;
        public TMP_FontAsset computerHeading;

        public PanelSample ordinarySample = new PanelSample();
        public PanelSample paperSample = new PanelSample();
        public PanelSample computerSample = new PanelSample();
        [TextArea(2, 4)] public string smallSample;
        [TextArea(4, 8)] public string characterSample;
    }

    [Header("Enable this GameObject to preview. F6 / F7 change language in Play mode.")]
    public Language language;
    public bool showCharacterSet;
    /// <summary>
    /// A new component starts with the seven default profiles, whose fonts are all unassigned, so
    /// every text stays blank until fonts are set.
    /// </summary>
    public Profile[] profiles = CreateDefaultProfiles();
    public TMP_Text header;
    public Panel ordinaryPanel = new Panel();
    public Panel paperPanel = new Panel();
    public Panel computerPanel = new Panel();
    public TMP_Text miniSmallText;
    public TMP_Text footer;

    /// <summary>
    /// LatinCharacters feeds the EN, ES, FR and DE character sets; CommonCharacters ends every
    /// profile's set, its leading newline starting a new line.
    /// </summary>
    const string LatinCharacters =
        "ABCDEFGHIJKLMNOPQRSTUVWXYZ\nabcdefghijklmnopqrstuvwxyz";
    const string CommonCharacters =
        "\n0123456789  09:45  1,250.50\n!?.,:; '\"()[]{}+-=*/%&@#_$\\|<>";
    /// <summary>
    /// Update calls Refresh only while this is true, so the texts are rebuilt at most once per
    /// frame however many requests arrive.
    /// </summary>
    bool _refreshPending = true;

    /// <summary>
    /// Both are reused: _report is cleared at the start of Refresh and _missing before each font,
    /// so each report line counts only that font's characters.
    /// </summary>
    readonly StringBuilder _report = new StringBuilder();
    readonly HashSet<int> _missing = new HashSet<int>();

    void OnEnable() { _refreshPending = true; }

    /// <summary>
    /// Inspector edits are applied on the next Update through the flag, not here.
    /// </summary>
    void OnValidate() { _refreshPending = true; }

    void Update()
    {
        // Outside Play mode keyboard stays null, so only pending refreshes run in edit mode.
        Keyboard keyboard = Application.isPlaying ? Keyboard.current : null;
        if (keyboard != null)
        {
            // F7 gives +1 and F6 gives -1; pressing both in the same frame cancels to 0.
            int direction = (keyboard.f7Key.wasPressedThisFrame ? 1 : 0)
                - (keyboard.f6Key.wasPressedThisFrame ? 1 : 0);
            if (direction != 0)
            {
                // Adding 7 keeps the modulo non-negative: English (0) with F6 gives (0 - 1 + 7) %
                // 7 = 6, Japanese, and Japanese with F7 gives (6 + 1 + 7) % 7 = 0.
                language = (Language)(((int)language + direction + 7) % 7);
                _refreshPending = true;
            }
        }
        if (_refreshPending) Refresh();
    }

    [ContextMenu("Refresh active language")]
    public void Refresh()
    {
        _refreshPending = false;
        // Clamping keeps an out-of-range enum value, such as one assigned from a script, inside
        // the seven-entry names array.
        int active = Mathf.Clamp((int)language, 0, 6);
        string[] names = { "EN", "RU", "ES", "FR", "DE", "zh-Hans", "ja" };

        if (header != null)
        {
            // Rich text is switched off here and on every text this component writes, so tag-like
            // characters such as < and > in the samples are shown literally.
            header.richText = false;
            header.text = "FONT PREVIEW | " + names[active]
                + (showCharacterSet ? " | CHARACTER SET" : " | UI SAMPLES")
                + " | F6 < / F7 >\nEN  RU  ES  FR  DE  zh-Hans  ja";
        }

        _report.Clear();
        // Profiles are picked by array position, not by their code field; a shorter or null array
        // leaves the later languages without a profile.
        Profile profile = profiles != null && active < profiles.Length
            ? profiles[active] : null;
        if (profile == null)
        {
            // Null fonts empty every text, so nothing from the previous language stays visible.
            ApplyPanel(ordinaryPanel, null, null);
            ApplyPanel(paperPanel, null, null);
            ApplyPanel(computerPanel, null, null);
            ApplyText(miniSmallText, null, null);
            SetFooter("No profile assigned for " + names[active] + ".");
            return;
        }

        // In character-set mode a null characterSample becomes an empty string, so panel bodies
        // are still replaced and samples still emptied; otherwise probe is null and the normal
        // samples are used.
        string probe = showCharacterSet ? profile.characterSample ?? string.Empty : null;
        _missing.Clear();
        ApplyPanel(ordinaryPanel, profile.ordinary, profile.ordinarySample, probe, true);
        AppendReport("UI", profile.ordinary);

        _missing.Clear();
        ApplyPanel(paperPanel, profile.paper, profile.paperSample, probe, true);
        AppendReport("Paper", profile.paper);

        _missing.Clear();
        // With a separate heading font the computer title is drawn in it and gets its own report
        // line, and _missing is cleared again so the Computer line counts only body and sample.
        if (profile.computerHeading != null)
        {
            ApplyText(computerPanel?.title, profile.computerHeading,
                profile.computerSample?.title);
            AppendReport("Computer heading", profile.computerHeading);
            _missing.Clear();
        }
        // includeTitle is false when the heading font has already written the title, so the
        // computer font does not overwrite it.
        ApplyPanel(computerPanel, profile.computer, profile.computerSample,
            probe, profile.computerHeading == null);
        AppendReport("Computer", profile.computer);

        _missing.Clear();
        // The small text is never probed and shows smallSample in both modes.
        ApplyText(miniSmallText, profile.small, profile.smallSample);
        AppendReport("Small", profile.small);
        SetFooter("SOURCE GLYPHS (no fallback; missing replaced by ?)\n" + _report);
    }

    /// <summary>
    /// When probe is non-null the body gets probe and the sample is emptied; otherwise both come
    /// from sample, and a null sample leaves them empty.
    /// </summary>
    void ApplyPanel(Panel panel, TMP_FontAsset font, PanelSample sample,
        string probe = null, bool includeTitle = true)
    {
        if (panel == null) return;
        if (includeTitle) ApplyText(panel.title, font, sample != null ? sample.title : null);
        ApplyText(panel.body, font, probe ?? (sample != null ? sample.body : null));
        ApplyText(panel.sample, font, probe == null ? (sample != null ? sample.sample : null) : string.Empty);
    }

    void ApplyText(TMP_Text target, TMP_FontAsset font, string source)
    {
        if (target == null) return;
        target.richText = false;
        // A null font empties the text and returns before any check, so nothing is added to
        // _missing for it.
        if (font == null) { target.text = string.Empty; return; }
        // Compared first so the font is only assigned when it actually changes.
        if (target.font != font) target.font = font;

        StringBuilder safe = new StringBuilder();
        if (source == null) source = string.Empty;
        for (int i = 0; i < source.Length; i++)
        {
            // A valid high/low surrogate pair is read as one code point, such as U+1F600 from two
            // chars; a lone surrogate is checked as its own 16-bit value.
            bool pair = char.IsHighSurrogate(source[i]) && i + 1 < source.Length
                && char.IsLowSurrogate(source[i + 1]);
            int code = pair ? char.ConvertToUtf32(source[i], source[i + 1]) : source[i];
            // Line breaks and tabs are always kept, even when the font has no glyph for them.
            if (code == '\n' || code == '\r' || code == '\t' || HasSourceCharacter(font, code))
            {
                safe.Append(source, i, pair ? 2 : 1);
            }
            else
            {
                // A repeated missing character is stored once, since _missing is a set. It is
                // shown as ? only if the font has ? itself; otherwise it is dropped.
                _missing.Add(code);
                if (HasSourceCharacter(font, '?')) safe.Append('?');
            }
            // Skips the low surrogate already copied together with its pair.
            if (pair) i++;
        }
        target.text = safe.ToString();
    }

    /// <summary>
    /// True only when the font reports the character and its lookup-table entry's textAsset is this
    /// same asset; an entry belonging to a different asset counts as missing.
    /// </summary>
    static bool HasSourceCharacter(TMP_FontAsset font, int code)
    {
        TMP_Character element;
        // Code points above 0xFFFF use the int overload, smaller ones the char overload.
        return (code > 0xffff
            ? font.HasCharacter(code)
            : font.HasCharacter((char)code))
            && font.characterLookupTable.TryGetValue((uint)code, out element)
            && element.textAsset == font;
    }

    /// <summary>
    /// Writes one line per font, for example Paper: &lt;font name&gt; | 3 missing: U+00C9 U+00E9
    /// U+20AC, where the count is of distinct code points, listed in ascending order.
    /// </summary>
    void AppendReport(string label, TMP_FontAsset font)
    {
        _report.Append(label).Append(": ");
        if (font == null) { _report.Append("NO FONT\n"); return; }
        _report.Append(font.name).Append(" | ");
        if (_missing.Count == 0)
        {
            _report.Append("OK");
        }
        else
        {
            _report.Append(_missing.Count).Append(" missing: ");
            List<int> items = new List<int>(_missing);
            items.Sort();
            // At most twelve code points are listed, with ... when more exist; X4 pads to four hex
            // digits, so code points above 0xFFFF print five or six.
            for (int i = 0; i < items.Count && i < 12; i++)
                _report.Append("U+").Append(items[i].ToString("X4")).Append(' ');
            if (items.Count > 12) _report.Append("...");
        }
        _report.Append('\n');
    }

    void SetFooter(string text)
    {
        if (footer == null) return;
        footer.richText = false;
        // Every report line ends in a newline, so the last one is trimmed from the footer.
        footer.text = text.TrimEnd('\r', '\n');
    }

    static PanelSample Sample(string title, string body, string sample)
    {
        return new PanelSample { title = title, body = body, sample = sample };
    }

    /// <summary>
    /// Returns a new array with seven profiles in Language order, so index i matches enum value i;
    /// only codes and sample strings are filled, and fonts stay null.
    /// </summary>
    public static Profile[] CreateDefaultProfiles()
    {
        return new[]
        {
            new Profile
            {
                code = "EN",
                characterSample = LatinCharacters + CommonCharacters,
                ordinarySample = Sample("After work",
                    "Continue  |  Settings  |  Exit\nEnergy: 75%   Balance: $1,250.50",
                    "The quick brown fox jumps over the lazy dog.\n0123456789  09:45  !?.,:; ( ) [ ] + - / %"),
                paperSample = Sample("Today's plans",
                    "1. Buy groceries\n2. Make dinner\n3. Get some rest",
                    "A quiet evening, a fresh start.\nDue: 18:30   Reward: $250"),
                computerSample = Sample("My computer",
                    "File  Edit  View  Help\nApplications: 3   Messages: 12",
                    "Loading... 100%\nSalary: $2,500.00   Time: 23:59"),
                smallSample = "Save changes?  Yes / No\nBalance: $1,250.50   09:45"
            },
            new Profile
            {
                code = "RU",
                characterSample = "АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯ\n"
                    + "абвгдеёжзийклмнопрстуфхцчшщъыьэюя ₽" + CommonCharacters,
                ordinarySample = Sample("После работы",
                    "Продолжить  |  Настройки  |  Выход\nЭнергия: 75%   Баланс: 1 250,50 ₽",
                    "Съешь ещё этих мягких французских булок.\n"
                    + "Ёё Йй Ъъ Ыы Ьь Ээ Юю Яя  0123456789  !?.,:;"),
                paperSample = Sample("Планы на сегодня",
                    "1. Купить продукты\n2. Приготовить ужин\n3. Немного отдохнуть",
                    "Всё получится! Ещё один шаг.\nСрок: 18:30   Награда: 250 ₽"),
                computerSample = Sample("Мой компьютер",
                    "Файл  Правка  Вид  Справка\nЗаявки: 3   Сообщения: 12",
                    "Загрузка... 100%\nЗарплата: 2 500,00 ₽   Время: 23:59"),
                smallSample = "Сохранить?  Да / Нет\nЕщё: 1 250,50 ₽   09:45"
            },
            new Profile
            {
                code = "ES",
                characterSample = LatinCharacters + "\nÁÉÍÓÚÜÑ áéíóúüñ ¡¿ €" + CommonCharacters,
                ordinarySample = Sample("Después del trabajo",
                    "Continuar  |  Ajustes  |  Salir\nEnergía: 75%   Saldo: 1.250,50 €",
                    "¡Qué día! Mañana será mejor. ¿Sí?\nÁÉÍÓÚÜÑ áéíóúüñ  0123456789  !?.,:;"),
                paperSample = Sample("Planes para hoy",
                    "1. Comprar comida\n2. Preparar la cena\n3. Descansar un poco",
                    "Una tarde tranquila, un nuevo comienzo.\nHora: 18:30   Premio: 250 €"),
                computerSample = Sample("Mi ordenador",
                    "Archivo  Editar  Ver  Ayuda\nSolicitudes: 3   Mensajes: 12",
                    "Cargando... 100%\nSueldo: 2.500,00 €   Hora: 23:59"),
                smallSample = "¿Guardar?  Sí / No\nSaldo: 1.250,50 €   09:45"
            },
            new Profile
            {
                code = "FR",
                characterSample = LatinCharacters + "\nÀÂÆÇÉÈÊËÎÏÔŒÙÛÜŸ\n"
                    + "àâæçéèêëîïôœùûüÿ €" + CommonCharacters,
                ordinarySample = Sample("Après le travail",
                    "Continuer  |  Options  |  Quitter\nÉnergie : 75%   Solde : 1 250,50 €",
                    "Un cœur léger, une soirée très calme.\n"
                    + "ÀÂÆÇÉÈÊËÎÏÔŒÙÛÜŸ àâæçéèêëîïôœùûüÿ"),
                paperSample = Sample("Programme du jour",
                    "1. Faire les courses\n2. Préparer le dîner\n3. Se reposer un peu",
                    "Ça ira mieux demain !\nHeure : 18:30   Prime : 250 €"),
                computerSample = Sample("Mon ordinateur",
                    "Fichier  Édition  Affichage  Aide\nCandidatures : 3   Messages : 12",
                    "Chargement... 100%\nSalaire : 2 500,00 €   Heure : 23:59"),
                smallSample = "Enregistrer ?  Oui / Non\nÉté : 1 250,50 €   09:45"
            },
            new Profile
            {
                code = "DE", 
                characterSample = LatinCharacters + "\nÄÖÜẞ äöüß €" + CommonCharacters,
                ordinarySample = Sample("Nach der Arbeit",
                    "Fortsetzen  |  Optionen  |  Beenden\nEnergie: 75%   Guthaben: 1.250,50 €",
                    "Füße hoch! Morgen wird's gemütlich.\nÄÖÜẞ äöüß  0123456789  !?.,:; ( ) [ ]"),
                paperSample = Sample("Pläne für heute",
                    "1. Lebensmittel kaufen\n2. Abendessen kochen\n3. Ein bisschen ausruhen",
                    "Kleine Schritte, große Freude.\nZeit: 18:30   Belohnung: 250 €"),
                computerSample = Sample("Mein Computer",
                    "Datei  Bearbeiten  Ansicht  Hilfe\nBewerbungen: 3   Nachrichten: 12",
                    "Laden... 100%\nGehalt: 2.500,00 €   Uhrzeit: 23:59"),
                smallSample = "Speichern?  Ja / Nein\nGröße: 1.250,50 €   09:45"
            },
            new Profile
            {
                code = "zh-Hans",
                characterSample = "简体中文 汉语 时间 金钱\n你好世界 工作休息 保存退出\n"
                    + "、。！？：；「」『』（），… ¥" + CommonCharacters,
                ordinarySample = Sample("下班以后",
                    "继续游戏  |  设置  |  退出\n精力：75%   余额：¥1,250.50",
                    "忙碌的一天结束了，今晚好好休息。\n简体中文测试：汉语、时间、金钱。0123456789"),
                paperSample = Sample("今日计划",
                    "1. 购买食材\n2. 准备晚餐\n3. 休息一下",
                    "慢慢来，一切都会好起来！\n时间：18:30   奖励：¥250"),
                computerSample = Sample("我的电脑",
                    "文件  编辑  查看  帮助\n申请：3   消息：12",
                    "正在加载……100%\n工资：¥2,500.00   时间：23:59"),
                smallSample = "保存更改？ 是 / 否\n余额：¥1,250.50   09:45"
            },
            new Profile
            {
                code = "ja",
                characterSample = "あいうえお かきくけこ さしすせそ\n"
                    + "アイウエオ カキクケコ ガギグゲゴ\n"
                    + "がぎぐげご ぱぴぷぺぽ ヴ\n日本語 漢字 仕事 休憩 時間\n"
                    + "、。！？「」『』（），… ¥" + CommonCharacters,
                ordinarySample = Sample("仕事のあとで",
                    "つづける  |  設定  |  終了\n元気：75%   残高：¥1,250",
                    "今日もお疲れさま。ゆっくり休もう。\n"
                    + "ひらがな・カタカナ・漢字  がぱヴ  0123456789"),
                paperSample = Sample("今日の予定",
                    "1. 食材を買う\n2. 夕食を作る\n3. 少し休む",
                    "小さな一歩で、明日が変わる！\n時刻：18:30   報酬：¥250"),
                computerSample = Sample("マイコンピューター",
                    "ファイル  編集  表示  ヘルプ\n応募：3   メッセージ：12",
                    "読み込み中…100%\n給料：¥2,500   時刻：23:59"),
                smallSample = "保存しますか？ はい / いいえ\n残高：¥1,250   09:45"
            }
        };
    }
}
