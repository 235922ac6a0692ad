/*
 * Keeps a process-wide interface locale and translates label text through an embedded catalog,
 * persisting the user's choice in a small JSON file. Install registers class-level Loaded handlers
 * for every TextBlock and ContentControl; each plain-string label is recorded once with its source
 * text and re-rendered whenever its value changes or Select switches locale. T resolves text
 * through composite suffixes, quota patterns, the index and message tables, then leading-symbol
 * stripping. Anything judged user content is never touched. Detected, ShouldSuggest and
 * DismissSuggestion drive a one-time prompt to adopt the system language.
 */
using System.Buffers;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TaldeRen.App;

/// <summary>
/// 全应用界面国际化的定点注入点。
///
/// Loaded 路径只滤掉明确的用户内容；保存的 locale 立即解析。
/// </summary>
public static class UiLanguage
{
    /// <summary>
    /// Registered with Inherits, so setting it on a container excludes the whole subtree;
    /// IsUserContent checks it before walking parents.
    /// </summary>
    public static readonly DependencyProperty IgnoreProperty =
        DependencyProperty.RegisterAttached(
            "Ignore",
            typeof(bool),
            typeof(UiLanguage),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static void SetIgnore(DependencyObject target, bool value)
        => target.SetValue(IgnoreProperty, value);

    public static bool GetIgnore(DependencyObject target)
        => (bool)target.GetValue(IgnoreProperty);

    /// <summary>
    /// Each languages row holds a code at [0] and a display name at [1]; messages map a canonical
    /// source text to per-locale strings; index maps alternate texts to that canonical key.
    /// </summary>
    private static readonly Catalog Strings = JsonSerializer.Deserialize<Catalog>(
        typeof(UiLanguage).Assembly.GetManifestResourceStream("TaldeRen.App.Assets.strings.json")!)!;
    private static readonly string FileName = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Privovio",
        "interface.json");
    /// <summary>
    /// Read eagerly during static initialization, so the first touch of any member of this class
    /// performs the file read.
    /// </summary>
    private static Preference preference = Load();

    /// <summary>
    /// Under the test variable the preference lives only in memory, taking its locale from a second
    /// variable with zh-CN as the default; a missing file or a JSON null also yields zh-CN.
    /// </summary>
    private static Preference Load()
    {
        // 自动化测试需要进程内隔离；生产环境仍以用户配置作为唯一真相源。
        if (Environment.GetEnvironmentVariable("TALDEREN_UI_TEST") == "1")
            return new Preference(Environment.GetEnvironmentVariable("TALDEREN_UI_LOCALE") ?? "zh-CN");

        try
        {
            return !File.Exists(FileName) ? new Preference("zh-CN") :
                JsonSerializer.Deserialize<Preference>(File.ReadAllText(FileName)) ?? new Preference("zh-CN");
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // 坏配置不能阻断启动；损坏文件保留给支持分析，界面退回默认语言。
            return new Preference("zh-CN");
        }
    }
    public static IReadOnlyList<string[]> Languages => Strings.languages;
    /// <summary>
    /// A stored code absent from the catalog reads as en; for example, a saved "it" that has no
    /// languages row shows English.
    /// </summary>
    public static string Locale => Languages.Any(x => x[0] == preference.Locale) ? preference.Locale : "en";
    public static bool FollowSystem => preference.FollowSystem;
    public static string Name => Languages.First(x => x[0] == Locale)[1];
    public static event Action? Changed;

    /// <summary>
    /// Keyed weakly, so registration does not keep an element alive; tracked lets Select reach
    /// elements outside Application.Windows, and Select prunes its dead references.
    /// </summary>
    private static readonly ConditionalWeakTable<FrameworkElement, Entry> entries = new();
    private static readonly List<WeakReference<FrameworkElement>> tracked = [];

    /// 覆盖受控界面常见子集；界面字符串独立于用户媒体，避免外部服务改变语义。
    public static string T(string text, string? locale = null)
    {
        // Splits off the suffix and translates both parts recursively, so "X · 实时估算" becomes
        // T("X") + " · " + T("实时估算").
        if (text.EndsWith(" · 实时估算", StringComparison.Ordinal))
        {
            var baseText = text[..^" · 实时估算".Length];
            return $"{T(baseText, locale)} · {T("实时估算", locale)}";
        }

        // For "本月可用 12分05秒 / 60分00秒" the groups are 12, 05, 60 and 00, which are formatted into
        // the translated template; the numbers themselves are never translated.
        var exact = System.Text.RegularExpressions.Regex.Match(
            text,
            @"^本月可用 (\d+)分(\d{2})秒 / (\d+)分(\d{2})秒$");
        if (exact.Success)
        {
            return string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                T("This month: {0}m {1}s / {2}m {3}s", locale),
                exact.Groups[1].Value,
                exact.Groups[2].Value,
                exact.Groups[3].Value,
                exact.Groups[4].Value);
        }

        // The optional shared-quota tail is accepted by the pattern but does not appear in the
        // output.
        var estimated = System.Text.RegularExpressions.Regex.Match(
            text,
            @"^本月可用 ([\d.,]+) / ([\d.,]+) 分钟(?: · 与 Windows 共用)?$");
        if (estimated.Success)
        {
            return string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                T("This month: {0} / {1} min", locale),
                estimated.Groups[1].Value,
                estimated.Groups[2].Value);
        }

        // Unknown text serves as its own key; a locale missing from a message falls back to its en
        // entry.
        var source = Strings.index.GetValueOrDefault(text, text);
        if (Strings.messages.TryGetValue(source, out var byLocale))
            return byLocale.GetValueOrDefault(locale ?? Locale, byLocale["en"]);
        // Text listed in the index whose key has no messages row returns the canonical key rather
        // than the input.
        if (Strings.index.ContainsKey(text))
            return source;

        // 真实界面文案带状态符号和前导空格；只在完整文案缺失时翻译最长尾部。
        var tail = text.TrimStart('▶', '■', 'Ⅱ', '≋', '♬', '⚙', '◫', ' ', '\u3000');
        if (tail != text)
        {
            var translated = T(tail, locale);
            if (translated != tail)
                return text[..^tail.Length] + translated;
        }
        return text;
    }

    public static void Select(string locale, bool system = false)
    {
        // An unlisted code is ignored without saving, refreshing or raising Changed.
        if (!Languages.Any(x => x[0] == locale)) return;

        preference = preference with { Locale = locale, FollowSystem = system };
        Save();
        // Attach only registers elements not yet known; the tracked loop below is what re-renders
        // labels already registered.
        foreach (Window window in Application.Current?.Windows ?? new WindowCollection())
            Attach(window);
        // 窗口外浮层可能已经脱离 Application.Windows，保留弱引用以确保左下角信息等动态状态也立即换语言。
        foreach (var weak in tracked.ToArray())
            if (weak.TryGetTarget(out var element)) Refresh(element);
            else tracked.Remove(weak);
        // Raised only after every reachable label has been re-rendered.
        Changed?.Invoke();
    }

    /// <summary>
    /// Calls Loaded directly for elements that loaded before Install or outside its handlers,
    /// walking the visual tree depth-first.
    /// </summary>
    public static void Attach(DependencyObject root)
    {
        if (root is TextBlock or ContentControl) Loaded(root, new RoutedEventArgs());
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            Attach(VisualTreeHelper.GetChild(root, i));
    }

    public static string Detected => Normalize(System.Globalization.CultureInfo.CurrentUICulture.Name) ?? "en";
    /// <summary>
    /// The dismissal remembers a specific language, so a later change of system language brings the
    /// prompt back.
    /// </summary>
    public static bool ShouldSuggest => Detected != Locale && preference.Dismissed != Detected;
    /// <summary>
    /// Each prompt is written in the detected language itself rather than taken from the catalog;
    /// the default covers English and any unsupported culture.
    /// </summary>
    public static string Suggestion => Detected switch
    {
        "zh-CN" => "检测到本地语言为简体中文，是否切换？",
        "zh-TW" => "偵測到本機語言為繁體中文，是否切換？",
        "ja" => "表示言語を日本語に切り替えますか？",
        "ko" => "화면 언어를 한국어로 바꿀까요?",
        "es" => "¿Cambiar la interfaz a Español?",
        "fr" => "Passer l’interface en Français ?",
        "de" => "Oberfläche auf Deutsch umstellen?",
        "pt" => "Alterar a interface para Português?",
        _ => "Your Windows language is English. Switch the interface to English?",
    };
    public static void DismissSuggestion()
    {
        preference = preference with { Dismissed = Detected };
        Save();
    }
    private static void Save()
    {
        // 语言选择也是用户偏好，试运行与自动化测试不应改变真实配置。
        if (Environment.GetEnvironmentVariable("TALDEREN_UI_TEST") == "1")
            return;

        // Writing to a temporary file and then moving it over the target means an interrupted
        // write leaves the previous settings intact.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FileName)!);
            File.WriteAllText(FileName + ".tmp", JsonSerializer.Serialize(preference));
            File.Move(FileName + ".tmp", FileName, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 配置无法写入时，本次选择只在当前运行中生效，界面不能因此崩溃。
        }
    }

    private sealed class Catalog
    {
        /// <summary>
        /// Property names are lowercase to match the JSON keys, since default System.Text.Json
        /// binding is case-sensitive.
        /// </summary>
        public List<string[]> languages { get; set; } = [];
        public Dictionary<string, Dictionary<string, string>> messages { get; set; } = [];
        public Dictionary<string, string> index { get; set; } = [];
    }
    private sealed record Preference(string Locale, bool FollowSystem = false, string Dismissed = "");

    #region Automatic loaded-tree registration
    /// 安装后自动覆盖所有已加载 TextBlock，不要求每个控件手动注册。
    public static void Install()
    {
        // Idempotent. Class handlers also fire for derived types, so Button and CheckBox are
        // covered through ContentControl.
        if (installed) return;
        installed = true;
        EventManager.RegisterClassHandler(typeof(TextBlock), FrameworkElement.LoadedEvent, new RoutedEventHandler(Loaded));
        EventManager.RegisterClassHandler(typeof(ContentControl), FrameworkElement.LoadedEvent, new RoutedEventHandler(Loaded));
    }
    private static bool installed;
    /// <summary>
    /// Source is the untranslated text, Rendered the last value written, and Busy suppresses the
    /// value-changed callback that our own write triggers.
    /// </summary>
    private sealed class Entry
    {
        public string Source = ""; public string Rendered = ""; public bool Busy;
        public DependencyPropertyDescriptor? Descriptor; public EventHandler? Handler;
    }
    /// <summary>
    /// Any ancestor that is a text input, one of the named live panels or a data-bound items list
    /// marks the element as user content.
    /// </summary>
    private static bool IsUserContent(DependencyObject element)
    {
        if (GetIgnore(element)) return true;
        for (var current = element; current != null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is TextBox or PasswordBox) return true;
            if (current is FrameworkElement { Name:
                "LatestOriginal" or "LatestTranslated" or "LatestDirection" or
                "LatestSourceTag" or "LatestTargetTag" or "ListenPartial" or
                "ListenHistory" or "SpeakPartial" or "SpeakHistory" or "ProcessBox" or
                "SpeakInput" or "SpeakVoice" or "SpeakOutput" }) return true;
            if (current is ItemsControl { ItemsSource: not null }) return true;
        }
        return false;
    }
    private static void Loaded(object sender, RoutedEventArgs e)
    {
        // Already registered elements return here, so repeated Loaded events or Attach calls add
        // no duplicate handlers.
        if (sender is not FrameworkElement element || IsUserContent(element) || entries.TryGetValue(element, out _))
            return;

        var property = element is TextBlock ? TextBlock.TextProperty : ContentControl.ContentProperty;
        // ContentControls holding elements rather than strings are skipped; their inner TextBlocks
        // register themselves.
        if (element.GetValue(property) is not string)
            return;

        var entry = new Entry { Descriptor = DependencyPropertyDescriptor.FromProperty(property, element.GetType()) };
        entry.Handler = (_, _) => Refresh(element);
        entries.Add(element, entry);
        tracked.Add(new WeakReference<FrameworkElement>(element));
        entry.Descriptor.AddValueChanged(element, entry.Handler);
        // After Unloaded removes the entry, the element registers afresh if it loads again.
        element.Unloaded += Unloaded;
        Refresh(element);
    }
    private static void Unloaded(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element || !entries.TryGetValue(element, out var entry)) return;
        entry.Descriptor?.RemoveValueChanged(element, entry.Handler!);
        entries.Remove(element);
        element.Unloaded -= Unloaded;
    }
    /// <summary>
    /// Retranslates from the stored source rather than from the visible text.
    /// </summary>
    private static void Refresh(FrameworkElement element)
    {
        if (!entries.TryGetValue(element, out var entry) || entry.Busy) return;
        var property = element is TextBlock ? TextBlock.TextProperty : ContentControl.ContentProperty;
        if (element.GetValue(property) is not string current) return;
        // A value that differs from the last rendered one was set by code and becomes the new
        // source; otherwise the old source is kept. For example, with source "设置" and rendered
        // "Settings", switching to ja leaves Source as "设置".
        if (current != entry.Rendered) entry.Source = current;
        entry.Rendered = T(entry.Source);
        if (entry.Rendered == current) return;

        entry.Busy = true;
        // SetCurrentValue changes the value without replacing a binding or local value set on the
        // property.
        try { element.SetCurrentValue(property, entry.Rendered); }
        finally { entry.Busy = false; }
    }
    #endregion

    #region Automatic suggestion
    /// 只识别词库中有正式支持语言的系统语言；不支持 culture 保持在 English，不提示安装其他语言包。
    public static string? Normalize(string code)
    {
        // Chinese is split by region or script: tw, hk, hant or mo map to zh-TW and any other zh
        // code to zh-CN. Otherwise the first subtag is used, so "fr-CA" gives "fr" only if the
        // catalog lists fr, and null if it does not.
        code = code.ToLowerInvariant();
        if (code.StartsWith("zh")) return code.Contains("tw") || code.Contains("hk") || code.Contains("hant") || code.Contains("mo") ? "zh-TW" : "zh-CN";
        var first = code.Split('-')[0];
        return Languages.Any(x => x[0] == first) ? first : null;
    }
    #endregion
}
