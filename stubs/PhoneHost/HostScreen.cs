// Android host stand-in: the phone's screen and touch. The page on screen is printed as plain text
// (its visible texts, fields, buttons, tappable views, Shell tabs, and any open alert), interactive
// elements are numbered, and text commands tap, type and go back.
using System.Reflection;
using System.Text;

namespace PhoneHost;

public sealed class HostScreen(HostPlatform platform)
{
    static readonly MethodInfo SendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped",
        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!;

    readonly List<(string Text, Element Target)> targets = [];

    public const string Help = """
        commands: show | tap N|<text> | type N <text> | enter N | tab N|<title> | back
                  offline | online | wait <ms> | help | quit
        """;

    /// <summary>The screen as text; numbers interactive elements for the commands.</summary>
    public string Render()
    {
        targets.Clear();
        var sb = new StringBuilder();
        var pages = platform.ShownPages();
        var page = pages.LastOrDefault();
        if (page == null)
            return "=== (no page) ===\n";
        sb.Append("=== ").Append(page.GetType().Name);
        if (!string.IsNullOrEmpty(page.Title)) sb.Append(": ").Append(page.Title);
        sb.Append(" ===\n");
        if (pages.OfType<NavigationPage>().LastOrDefault() is { } nav && nav.Navigation.NavigationStack.Count > 1)
            sb.Append($"(stack: {string.Join(" > ", nav.Navigation.NavigationStack.Select(p => p.GetType().Name))})\n");
        Walk(page, sb, false);
        if (pages.OfType<Shell>().FirstOrDefault() is { } shell && shell.CurrentItem is { } item && item.Items.Count > 1)
            sb.Append("tabs: ").Append(string.Join(" | ", item.Items.Select((s, i) =>
                $"{i + 1}.{s.Title}{(s == item.CurrentItem ? "*" : "")}"))).Append('\n');
        if (platform.Dialog is { } dialog)
        {
            targets.Clear();
            sb.Append($"--- {dialog.Kind}: {dialog.Title} ---\n");
            if (!string.IsNullOrEmpty(dialog.Message)) sb.Append(dialog.Message).Append('\n');
            for (var i = 0; i < dialog.Buttons.Count; i++)
                sb.Append($"[{i + 1}] {dialog.Buttons[i].Text}\n");
        }
        sb.Append("===\n");
        return sb.ToString();
    }

    void Walk(Element element, StringBuilder sb, bool inTappable)
    {
        if (element is VisualElement { IsVisible: false })
            return;
        switch (element)
        {
            case Label label when !inTappable:
                if (Visible(LabelText(label)) is { Length: > 0 } text) sb.Append(text).Append('\n');
                return;
            case Entry input:
                var value = input.IsPassword ? new string('•', input.Text?.Length ?? 0) : input.Text;
                Add(sb, element, $"{element.GetType().Name} \"{input.Placeholder}\": {value}");
                return;
            case Button button:
                Add(sb, element, $"Button: {IconText(button.Text)}{(button.IsEnabled ? "" : " (disabled)")}");
                return;
            case ActivityIndicator { IsRunning: true }:
                sb.Append("(loading…)\n");
                return;
            case RefreshView refresh:
                Add(sb, element, refresh.IsRefreshing ? "RefreshView (refreshing…)" : "RefreshView: pull to refresh");
                break;
            case View view when !inTappable && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any():
                var texts = new List<string>();
                CollectTexts(view, texts);
                Add(sb, element, texts.Count > 0 ? $"Tap: {string.Join(" · ", texts)}" : $"Tap: ({element.GetType().Name})");
                inTappable = true;
                break;
        }
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren())
            if (child is Element e)
                Walk(e, sb, inTappable);
    }

    void Add(StringBuilder sb, Element target, string text)
    {
        targets.Add((text, target));
        sb.Append($"[{targets.Count}] {text}\n");
    }

    static void CollectTexts(Element element, List<string> texts)
    {
        if (element is VisualElement { IsVisible: false }) return;
        if (element is Label label && Visible(LabelText(label)) is { Length: > 0 } text) texts.Add(text);
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren())
            if (child is Element e) CollectTexts(e, texts);
    }

    static string? LabelText(Label label) =>
        label.FormattedText is { } formatted ? string.Concat(formatted.Spans.Select(s => s.Text)) : label.Text;

    static bool IsIcon(char c) => c is >= '\uE000' and <= '\uF8FF';

    /// <summary>Text as read on screen: icon-font glyphs dropped, lines joined.</summary>
    static string Visible(string? text) =>
        new string((text ?? "").Where(c => !IsIcon(c)).ToArray()).Replace('\n', ' ').Trim();

    /// <summary>A button's text; an icon-only button shows its glyph's code.</summary>
    static string IconText(string? text) =>
        Visible(text) is { Length: > 0 } visible ? visible
        : string.Concat((text ?? "").Where(IsIcon).Select(c => $"<icon {(int)c:X4}>"));

    /// <summary>Runs one command line; returns false for quit.</summary>
    public bool Execute(string line)
    {
        var parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return true;
        var rest = line.Trim()[parts[0].Length..].Trim();
        switch (parts[0].ToLowerInvariant())
        {
            case "quit" or "exit":
                return false;
            case "show":
                break;
            case "help":
                HostOutput.Line(Help);
                break;
            case "back":
                if (!platform.Back())
                    HostOutput.Line("[system] back: nothing to go back to, the app would be closed");
                break;
            case "offline" or "online":
                platform.Essentials.Connectivity.SetOnline(parts[0] == "online");
                HostOutput.Line($"[system] network {parts[0]}");
                break;
            case "tab":
                SwitchTab(rest);
                break;
            case "tap":
                Tap(rest);
                break;
            case "type" when parts.Length >= 2:
                Type(parts[1], parts.Length > 2 ? parts[2] : string.Empty);
                break;
            case "enter" when Find(rest) is Entry entry:
                ((IEntry)entry).Completed();
                break;
            default:
                HostOutput.Line($"[host] unknown or incomplete command: {line}");
                break;
        }
        return true;
    }

    Element? Find(string what)
    {
        if (int.TryParse(what, out var n))
            return n >= 1 && n <= targets.Count ? targets[n - 1].Target : Fail($"no element [{n}]");
        var matches = targets.Where(t => t.Text.Contains(what, StringComparison.OrdinalIgnoreCase)).ToList();
        return matches.Count > 0
            ? (matches.FirstOrDefault(t => t.Text.EndsWith(": " + what, StringComparison.OrdinalIgnoreCase)).Target ?? matches[0].Target)
            : Fail($"nothing on screen reads \"{what}\"");
    }

    static Element? Fail(string message)
    {
        HostOutput.Line($"[host] {message}");
        return null;
    }

    void Tap(string what)
    {
        if (platform.Dialog is { } dialog)
        {
            var index = int.TryParse(what, out var n) ? n - 1
                : dialog.Buttons.ToList().FindIndex(b => b.Text.Contains(what, StringComparison.OrdinalIgnoreCase));
            if (index >= 0 && index < dialog.Buttons.Count) dialog.Choose(index);
            else Fail($"the dialog has no button \"{what}\"");
            return;
        }
        switch (Find(what))
        {
            // A disabled element gets a host message here, while on the phone tapping it does
            // nothing at all.
            case VisualElement { IsEnabled: false }:
                Fail("that element is disabled");
                break;
            case IButton button:
                // Pressed, Released and Clicked are raised back to back, whereas a real touch
                // raises Pressed when the finger goes down and Released and Clicked when it lifts.
                button.Pressed();
                button.Released();
                button.Clicked();
                break;
            case RefreshView refresh:
                // Setting IsRefreshing starts the refresh directly; on Android the user starts it
                // by pulling the list down.
                refresh.IsRefreshing = true;
                break;
            case InputView input:
                // A tapped field only gets focus here; on Android the tap also opens the soft
                // keyboard.
                input.Focus();
                break;
            case View view:
                foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                    SendTapped.Invoke(tap, [view, null]);
                break;
        }
    }

    void Type(string what, string text)
    {
        switch (Find(what))
        {
            case InputView input:
                // The whole text is set in one change, so the app sees a single TextChanged
                // carrying the final text, whereas typing on Android's keyboard changes the field
                // once per key.
                input.Text = text;
                break;
            case { } other:
                Fail($"cannot type into {other.GetType().Name}");
                break;
        }
    }

    void SwitchTab(string what)
    {
        if (platform.ShownPages().OfType<Shell>().FirstOrDefault() is not { CurrentItem: { } item })
        {
            Fail("no tabs on screen");
            return;
        }
        var section = int.TryParse(what, out var n) && n >= 1 && n <= item.Items.Count ? item.Items[n - 1]
            : item.Items.FirstOrDefault(s => string.Equals(s.Title, what, StringComparison.OrdinalIgnoreCase));
        if (section == null) Fail($"no tab \"{what}\"");
        // What the platform's bottom navigation does on a tab press.
        else ((IShellItemController)item).ProposeSection(section);
    }
}
