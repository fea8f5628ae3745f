/*
 * Translates literal strings in every window and page: TextBlock text, string Content, string
 * Header, window titles and string tooltips, and it also sets each element's Language. Initialize
 * subscribes to the service's LanguageChanged event and registers Loaded class handlers for Window
 * and Page, so open windows are refreshed and each newly loaded root is translated. For every
 * element it records the source text and the last translation, so a later language switch
 * translates from the source rather than from the previous translation. Bound properties are
 * skipped, and only strings the service can translate are changed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using GarveRia.Services.Interfaces;

namespace GarveRia.WPF.UI;

/// <summary>
/// Keeps the long-lived UI synchronized with the shared language service.
/// </summary>
public static class UiLocalizationManager
{
    /// <summary>
    /// The table holds its keys weakly, so recorded values vanish with their elements;
    /// GetOrCreateValue gives an all-null OriginalValues on an element's first visit.
    /// </summary>
    private static readonly ConditionalWeakTable<DependencyObject, OriginalValues> Originals = new();
    private static ILocalizationService? _localization;
    /// <summary>
    /// Class handlers cannot be unregistered, so this flag keeps them from being registered twice.
    /// </summary>
    private static bool _initialized;

    public static void Initialize(ILocalizationService localization)
    {
        ArgumentNullException.ThrowIfNull(localization);

        // A repeat call only moves the LanguageChanged subscription to the new service, so exactly
        // one service triggers refreshes, and then refreshes.
        if (_initialized)
        {
            if (!ReferenceEquals(_localization, localization))
            {
                if (_localization is not null)
                    _localization.LanguageChanged -= OnLanguageChanged;
                _localization = localization;
                _localization.LanguageChanged += OnLanguageChanged;
            }

            RefreshOpenWindows();
            return;
        }

        _localization = localization;
        _localization.LanguageChanged += OnLanguageChanged;
        // Passing true makes the handler run even when Loaded was already marked handled.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnRootLoaded), true);
        EventManager.RegisterClassHandler(typeof(Page), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnRootLoaded), true);
        _initialized = true;

        RefreshOpenWindows();
    }

    public static void ApplyTo(DependencyObject root)
    {
        if (_localization is null || root is null) return;

        // An unknown code falls back to es-DO; for example "fr" gives fr-FR, while "de" gives
        // es-DO.
        var language = XmlLanguage.GetLanguage(GetCultureName(_localization.CurrentLanguage));
        foreach (var item in EnumerateTree(root))
        {
            if (item is FrameworkElement element)
                element.Language = language;

            ApplyText(item);
            ApplyContent(item);
            ApplyHeader(item);
            ApplyTitle(item);
            ApplyToolTip(item);
        }
    }

    public static void RefreshOpenWindows()
    {
        if (_localization is null || Application.Current is null) return;

        void Refresh()
        {
            foreach (Window window in Application.Current.Windows)
                ApplyTo(window);
        }

        // LanguageChanged may be raised off the UI thread, and WPF elements are only accessible on
        // their dispatcher, so Invoke runs the refresh there and waits.
        if (Application.Current.Dispatcher.CheckAccess())
            Refresh();
        else
            Application.Current.Dispatcher.Invoke(Refresh);
    }

    private static void OnRootLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is DependencyObject root)
            ApplyTo(root);
    }

    private static void OnLanguageChanged(object? sender, EventArgs e)
    {
        RefreshOpenWindows();
    }

    private static void ApplyText(DependencyObject item)
    {
        if (item is not TextBlock textBlock || _localization is null) return;
        // Setting a local value would replace the binding, so bound text is left alone.
        if (BindingOperations.IsDataBound(textBlock, TextBlock.TextProperty)) return;

        var current = textBlock.Text;
        // Worked trace: on the first visit with text K, the recorded source is null, so K becomes
        // the source; if K translates to T1, then Text=K, LastText=T1 and T1 is shown. On a
        // language change the current value T1 equals LastText, so K is translated again, for
        // example to T2.
        var original = Originals.GetOrCreateValue(item);
        var source = ResolveSource(current, original.Text, original.LastText);
        if (source is null || !_localization.TryTranslate(source, out var translated)) return;

        original.Text = source;
        original.LastText = translated;
        // Assignment only happens when the value differs, avoiding a redundant property change.
        if (!string.Equals(current, translated, StringComparison.Ordinal))
            textBlock.Text = translated;
    }

    private static void ApplyContent(DependencyObject item)
    {
        if (item is not ContentControl contentControl || contentControl.Content is not string current) return;
        if (_localization is null) return;
        if (BindingOperations.IsDataBound(contentControl, ContentControl.ContentProperty)) return;

        var original = Originals.GetOrCreateValue(item);
        var source = ResolveSource(current, original.Content, original.LastContent);
        if (source is null || !_localization.TryTranslate(source, out var translated)) return;

        original.Content = source;
        original.LastContent = translated;
        if (!string.Equals(current, translated, StringComparison.Ordinal))
            contentControl.Content = translated;
    }

    private static void ApplyHeader(DependencyObject item)
    {
        if (_localization is null) return;

        // Each header kind is checked for a binding on its own header property before any value is
        // read.
        if (item is HeaderedContentControl headeredContentControl &&
            BindingOperations.IsDataBound(headeredContentControl, HeaderedContentControl.HeaderProperty))
        {
            return;
        }

        if (item is HeaderedItemsControl headeredItemsControl &&
            BindingOperations.IsDataBound(headeredItemsControl, HeaderedItemsControl.HeaderProperty))
        {
            return;
        }

        string? current = item switch
        {
            HeaderedContentControl control when control.Header is string headerText => headerText,
            HeaderedItemsControl control when control.Header is string headerText => headerText,
            _ => null
        };

        if (current is null)
            return;

        var original = Originals.GetOrCreateValue(item);
        var source = ResolveSource(current, original.Header, original.LastHeader);
        if (source is null || !_localization.TryTranslate(source, out var translated))
            return;

        original.Header = source;
        original.LastHeader = translated;
        if (string.Equals(current, translated, StringComparison.Ordinal))
            return;

        // The write goes back through the concrete type, since the two controls expose different
        // Header properties.
        if (item is HeaderedContentControl headered)
            headered.Header = translated;
        else if (item is HeaderedItemsControl headeredItems)
            headeredItems.Header = translated;
    }

    private static void ApplyTitle(DependencyObject item)
    {
        if (item is not Window window || _localization is null) return;
        if (BindingOperations.IsDataBound(window, Window.TitleProperty)) return;

        var current = window.Title;
        var original = Originals.GetOrCreateValue(item);
        var source = ResolveSource(current, original.Title, original.LastTitle);
        if (source is null || !_localization.TryTranslate(source, out var translated)) return;

        original.Title = source;
        original.LastTitle = translated;
        if (!string.Equals(current, translated, StringComparison.Ordinal))
            window.Title = translated;
    }

    private static void ApplyToolTip(DependencyObject item)
    {
        if (item is not FrameworkElement element || element.ToolTip is not string current) return;
        if (_localization is null) return;
        if (BindingOperations.IsDataBound(element, FrameworkElement.ToolTipProperty)) return;

        var original = Originals.GetOrCreateValue(item);
        var source = ResolveSource(current, original.ToolTip, original.LastToolTip);
        if (source is null || !_localization.TryTranslate(source, out var translated)) return;

        original.ToolTip = source;
        original.LastToolTip = translated;
        if (!string.Equals(current, translated, StringComparison.Ordinal))
            element.ToolTip = translated;
    }

    /// <summary>
    /// A value counts as new source text only when it differs from both the stored original and the
    /// last translation and is itself translatable; a changed value that is not translatable is left
    /// as it is. Otherwise the stored original stays the key, so re-applying never translates an
    /// already translated string again.
    /// </summary>
    private static string? ResolveSource(string current, string? original, string? lastApplied)
    {
        if (string.IsNullOrWhiteSpace(current)) return null;
        // On an element's first visit the current value is the key; the caller's TryTranslate then
        // decides whether anything is stored.
        if (original is null) return current;

        if (!string.Equals(current, lastApplied, StringComparison.Ordinal) &&
            !string.Equals(current, original, StringComparison.Ordinal))
        {
            // Example: source K, last T1, current X set elsewhere; if X translates, it becomes the
            // new source, otherwise null is returned and the caller leaves X and the recorded
            // values untouched.
            return _localization?.TryTranslate(current, out _) == true ? current : null;
        }

        return original;
    }

    private static IEnumerable<DependencyObject> EnumerateTree(DependencyObject root)
    {
        // An element can be reached through both its visual and logical parents, so visited
        // objects are tracked by identity and yielded once.
        var visited = new HashSet<DependencyObject>(ReferenceEqualityComparer.Instance);
        var pending = new Stack<DependencyObject>();
        pending.Push(root);

        while (pending.Count > 0)
        {
            var current = pending.Pop();
            if (!visited.Add(current)) continue;
            yield return current;

            // VisualTreeHelper only accepts Visual or Visual3D objects, so other dependency
            // objects go only through the logical tree.
            if (current is Visual or Visual3D)
            {
                // Children are pushed in reverse so the stack pops them in their original order.
                for (var i = VisualTreeHelper.GetChildrenCount(current) - 1; i >= 0; i--)
                    pending.Push(VisualTreeHelper.GetChild(current, i));
            }

            System.Collections.IEnumerable logicalChildren;
            try
            {
                logicalChildren = LogicalTreeHelper.GetChildren(current);
            }
            catch (InvalidOperationException)
            {
                // If logical children cannot be read, only this node's logical branch is skipped;
                // its visual children are already queued.
                continue;
            }

            foreach (var child in logicalChildren)
            {
                if (child is DependencyObject dependencyObject)
                    pending.Push(dependencyObject);
                else if (child is System.Collections.IEnumerable enumerable and not string)
                {
                    foreach (var nested in enumerable)
                    {
                        if (nested is DependencyObject nestedDependencyObject)
                            pending.Push(nestedDependencyObject);
                    }
                }
            }
        }
    }

    private static string GetCultureName(string languageCode) => languageCode switch
    {
        "en" => "en-US",
        "fr" => "fr-FR",
        "pt" => "pt-BR",
        _ => "es-DO"
    };

    /// <summary>
    /// For each translatable property this keeps the source key and the last translation written,
    /// which is what ResolveSource compares against.
    /// </summary>
    private sealed class OriginalValues
    {
        public string? Text { get; set; }
        public string? LastText { get; set; }
        public string? Content { get; set; }
        public string? LastContent { get; set; }
        public string? Header { get; set; }
        public string? LastHeader { get; set; }
        public string? Title { get; set; }
        public string? LastTitle { get; set; }
        public string? ToolTip { get; set; }
        public string? LastToolTip { get; set; }
    }

    private sealed class ReferenceEqualityComparer : IEqualityComparer<DependencyObject>
    {
        public static ReferenceEqualityComparer Instance { get; } = new();

        public bool Equals(DependencyObject? x, DependencyObject? y) => ReferenceEquals(x, y);
        /// <summary>
        /// RuntimeHelpers.GetHashCode gives the identity hash, matching the ReferenceEquals
        /// comparison.
        /// </summary>
        public int GetHashCode(DependencyObject obj) => RuntimeHelpers.GetHashCode(obj);
    }
}
