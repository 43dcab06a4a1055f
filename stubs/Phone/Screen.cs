// Stand-in for the phone's screen and touch: prints the page on show as text (a map as its region,
// pins and lines), and turns typed commands into taps, typing, picks, drags, pin taps and the back
// button on that page; a line that is a button of the alert on show answers it.
using System.Collections;
using System.Reflection;
using System.Text;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Maps;
using Microsoft.Maui.Devices.Sensors;
using Microsoft.Maui.Graphics;
using Plugin.MauiMTAdmob.Controls;
using whereDaBus.Controls;

namespace StandIn;

public sealed class Screen(PhoneHost phone)
{
    public const string Help = "commands: tab NAME | tap BUTTON | row N | delete N | edit N | drag N M | type TEXT | pick VALUE | switch N on/off | set N VALUE | filter | weather | banner | pull | back | wait SECONDS | screen on | resume | quit";

    readonly List<View> _controls = new();
    readonly List<View> _rows = new();
    readonly List<MapPin> _pins = new();

    Page? Page => phone.Shell.CurrentPage;

    /// <summary>
    /// The screen as text: title bar, page, tabs, then the alert waiting for an answer.
    /// </summary>
    public string Text()
    {
        _controls.Clear();
        _rows.Clear();
        _pins.Clear();
        var text = new StringBuilder();
        var title = phone.Shell.FindByName<Label>("TitleLabel")?.Text;
        var filter = phone.Shell.FindByName<ImageButton>("filterIcon");
        text.AppendLine($"== {title} =={(filter?.IsVisible == true ? "  [filter]" : "")}");
        if (Page != null) Render(Page, text);
        var tabs = phone.Shell.CurrentItem?.Items.Select(s => s == phone.Shell.CurrentItem.CurrentItem ? $"[{s.Title}]" : s.Title);
        text.AppendLine($"-- {string.Join("  ", tabs ?? [])}");
        if (phone.Pending.FirstOrDefault() is Dialog dialog) text.AppendLine($"!! {dialog}");
        return text.ToString();
    }

    void Render(Element element, StringBuilder text)
    {
        if (element is VisualElement { IsVisible: false }) return;
        switch (element)
        {
            case Label label when !string.IsNullOrEmpty(label.Text) && !SameColour(label.TextColor, Background(label)):
                text.AppendLine(label.Text);
                return;
            case Button button:
                text.AppendLine($"[{button.Text}]");
                return;
            case ImageButton image:
                text.AppendLine($"[{Source(image.Source)}]");
                return;
            case Entry or Editor:
                text.AppendLine($"[{element.GetType().Name.ToLowerInvariant()}: {((InputView)element).Text}]");
                return;
            case Switch toggle:
                text.AppendLine($"[switch {Control(toggle)}: {(toggle.IsToggled ? "on" : "off")}]");
                return;
            case Stepper stepper:
                text.AppendLine($"[stepper {Control(stepper)}: {stepper.Value}]");
                return;
            case Picker picker:
                text.AppendLine($"[picker {picker.Title}: {(picker.SelectedItem is null ? "" : $"{picker.SelectedItem} ")}({string.Join("/", picker.Items)})]");
                _controls.Add(picker);
                return;
            case MTAdView:
                text.AppendLine("[ad]");
                return;
            case MapEx map:
                if (map.VisibleRegion is { } region) text.AppendLine($"[map centre {At(region.Center)}, radius {region.Radius.Meters:0} m]");
                foreach (var pin in map.CustomPins)
                {
                    _pins.Add(pin);
                    text.AppendLine($"{_pins.Count}. {string.Join(" | ", new[] { pin.StopNumber, pin.StopName, $"({pin.IconSrc})" }.Where(p => p != ""))}");
                }
                foreach (var line in map.MapElements.OfType<Polyline>()) text.AppendLine($"[line {At(line.Geopath[0])} to {At(line.Geopath[^1])}]");
                return;
            case ProgressBar bar:
                text.AppendLine($"[refresh {bar.Progress * 100:0}%]");
                return;
            case ListView list:
                var cells = list.TemplatedItems;
                for (var i = 0; i < cells.Count; i++) RenderRow(((ViewCell)cells[i]).View, text);
                return;
            case CollectionView collection:
                foreach (var item in (collection.ItemsSource as IEnumerable)?.Cast<object>() ?? [])
                {
                    var row = (View)collection.ItemTemplate.CreateContent();
                    row.BindingContext = item;
                    RenderRow(row, text);
                }
                return;
        }
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>()) Render(child, text);
    }

    string Control(View view)
    {
        _controls.Add(view);
        return _controls.Count(c => c.GetType() == view.GetType()).ToString();
    }

    void RenderRow(View row, StringBuilder text)
    {
        _rows.Add(row);
        var parts = Descendants(row).Where(e => e is not VisualElement { IsVisible: false }).Select(e => e switch
        {
            Label l when !string.IsNullOrEmpty(l.Text) => l.Text,
            Image i when Source(i.Source) is string s && s != "" => $"({s})",
            _ => null
        }).OfType<string>();
        text.AppendLine($"{_rows.Count}. {string.Join(" | ", parts)}");
    }

    static IEnumerable<Element> Descendants(Element element) =>
        ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>().SelectMany(c => Descendants(c).Prepend(c));

    static string At(Location location) => FormattableString.Invariant($"{location.Latitude},{location.Longitude}");

    static string Source(ImageSource? source) => source is FileImageSource file ? file.File : "";

    static Color? Background(Element? element)
    {
        for (; element != null; element = element.Parent)
            if (element is VisualElement { BackgroundColor: Color c } && c.Alpha > 0) return c;
        return null;
    }

    static bool SameColour(Color? a, Color? b) => a != null && b != null && a.ToArgbHex() == b.ToArgbHex();

    /// <summary>
    /// Carries out one touch command on the page on show; false for "quit".
    /// </summary>
    public async Task<bool> Do(string line)
    {
        Text();
        if (phone.Pending.FirstOrDefault()?.ButtonFor(line.Trim()) is string button)
        {
            phone.Answer(button);
            return true;
        }
        var words = line.Trim().Split(' ', 2);
        var arg = words.Length > 1 ? words[1].Trim() : "";
        switch (words[0].ToLowerInvariant())
        {
            case "quit":
                return false;
            case "tab":
                var tab = phone.Shell.CurrentItem.Items.First(s => s.Title.Equals(arg, StringComparison.OrdinalIgnoreCase));
                await phone.Shell.GoToAsync($"//{tab.CurrentItem.Route}");
                break;
            case "tap":
                Find<Button>(b => b.Text.Equals(arg, StringComparison.OrdinalIgnoreCase)).SendClicked();
                break;
            case "row":
                var n = int.Parse(arg) - 1;
                if (_pins.Count > 0) _pins[n].OnPinClicked();
                else if (Find<ListView>(_ => true, mustExist: false) is ListView listView) listView.NotifyRowTapped(n, null);
                else Tap(_rows[n]);
                break;
            case "delete" or "edit":
                Descendants(_rows[int.Parse(arg) - 1]).OfType<ImageButton>().First(b => Source(b.Source).StartsWith(words[0])).SendClicked();
                break;
            case "drag":
                var ends = arg.Split(' ').Select(a => _rows[int.Parse(a) - 1]).ToArray();
                await Drag(ends[0], ends[1]);
                break;
            case "type":
                Find<InputView>(v => v is Entry or Editor).Text = arg;
                break;
            case "pick":
                var picker = (Picker)_controls.First(c => c is Picker p && p.Items.Contains(arg));
                picker.SelectedIndex = picker.Items.IndexOf(arg);
                break;
            case "switch":
                var on = arg.Split(' ');
                _controls.OfType<Switch>().ElementAt(int.Parse(on[0]) - 1).IsToggled = on[1] == "on";
                break;
            case "set":
                var value = arg.Split(' ');
                _controls.OfType<Stepper>().ElementAt(int.Parse(value[0]) - 1).Value = double.Parse(value[1]);
                break;
            case "filter":
                phone.Shell.FindByName<ImageButton>("filterIcon").SendClicked();
                break;
            case "weather":
                Page!.FindByName<ImageButton>("weatherIcon").SendClicked();
                break;
            case "banner":
                Tap(Page!.FindByName<Grid>("arrivalGrid"));
                break;
            case "pull":
                Find<ListView>(_ => true).BeginRefresh();
                break;
            case "back":
                phone.Shell.SendBackButtonPressed();
                break;
            case "wait":
                await Task.Delay(TimeSpan.FromSeconds(double.Parse(arg)));
                break;
            case "screen":
                phone.AndroidContext.SendBroadcast(new Android.Content.Intent(Android.Content.Intent.ActionScreenOn));
                break;
            case "resume":
                phone.Resume();
                break;
            default:
                if (phone.Pending.Count > 0) phone.Answer(line.Trim());
                else Console.WriteLine(Help);
                break;
        }
        return true;
    }

    T Find<T>(Func<T, bool> match, bool mustExist = true) where T : Element =>
        Descendants(Page!).Prepend(phone.Shell).OfType<T>().Where(e => e is not VisualElement { IsVisible: false }).FirstOrDefault(match)
        ?? (mustExist ? throw new ArgumentException($"no such {typeof(T).Name} on this page") : null!);

    static readonly MethodInfo SendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.NonPublic | BindingFlags.Instance)!;

    static void Tap(View view)
    {
        foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
            SendTapped.Invoke(tap, [view, null]);
    }

    static async Task Drag(View from, View to)
    {
        var drag = from.GestureRecognizers.OfType<DragGestureRecognizer>().First();
        var drop = to.GestureRecognizers.OfType<DropGestureRecognizer>().First();
        var start = (DragStartingEventArgs)typeof(DragGestureRecognizer).GetMethod("SendDragStarting", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(drag, [from, null, null])!;
        // The Cancel flag that a DragStarting handler may set is never checked, and no DragOver is
        // raised on the target, so the drop is always delivered; on a device, a cancelled drag
        // reaches no drop target.
        await (Task)typeof(DropGestureRecognizer).GetMethod("SendDrop", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(drop, [new DropEventArgs(start.Data.View)])!;
    }
}
