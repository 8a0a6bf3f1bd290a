// Part of the headless host (stand-in for the kiosk's screen, touch and keyboard): reads what the
// current page shows through its view model, and plays taps, typing and a keyboard-wedge scanner.
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Payment.Services.Scanner;
using Valtetec.Kiosk.Common.MAUI.Controls;
using Label = Microsoft.Maui.Controls.Label;
using Windows.System;

namespace PaymentHost;

public sealed class Screen(HeadlessPlatform platform)
{
    public static Page? CurrentPage =>
        Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Page is NavigationPage nav ? nav.CurrentPage : null;

    /// <summary>
    /// What a name reaches: the open sheets, the page's view model and its parts, in that order;
    /// a name led by a part's type name ("ManagerAppearanceSettingsForm.Submit") reaches that part.
    /// </summary>
    private static IEnumerable<object> Targets(ref string name)
    {
        var dot = name.IndexOf('.');
        var lead = dot > 0 ? name[..dot] : null;
        var all = Targets().ToList();
        if (lead is not null && all.FirstOrDefault(t => t.GetType().Name == lead) is { } chosen)
        {
            name = name[(dot + 1)..];
            return [chosen];
        }
        return all;
    }

    private static IEnumerable<object> Targets()
    {
        if (CurrentPage is not { } page)
            yield break;
        foreach (var sheet in OpenSheets(page))
            yield return sheet;
        if (page.BindingContext is { } vm)
            yield return vm;
        foreach (var part in Parts(page))
            yield return part;
    }

    /// <summary>
    /// What the page shows: the elements of its tree whose own parent chain leads back to it with
    /// nothing hidden on the way. A tab that is not selected is out of the tree; a shared piece (the
    /// one shape of all field boxes) is reached from a shown box but stays with the box that took
    /// it last, so when that box is on a hidden tab it is left out with the tab.
    /// </summary>
    private static List<Element> Shown(Page page) =>
        page.GetVisualTreeDescendants().OfType<Element>().Where(element =>
        {
            for (var e = element; e is not null; e = e.Parent)
            {
                if (e == page)
                    return true;
                if (e is VisualElement { IsVisible: false })
                    return false;
            }
            return false;
        }).ToList();

    /// <summary>Parts of the page with view models of their own (the shown tab's form).</summary>
    private static IEnumerable<object> Parts(Page page) =>
        Shown(page).Select(e => e.BindingContext)
            .Where(c => c is Valtetec.Kiosk.Common.MAUI.ViewModels.IBaseViewModel && c != page.BindingContext
                && c.GetType().GetProperty("IsOpen") is null)
            .Distinct()!;

    /// <summary>
    /// Sheets are what a shown sheet control whose IsOpen is true binds to, in itself and its
    /// content (a sheet's view model, the log entry a detail sheet shows), less the page's view model.
    /// </summary>
    private static IEnumerable<object> OpenSheets(Page page)
    {
        var shown = Shown(page).ToHashSet();
        return shown.Where(e => e.GetType().GetProperty("IsOpen")?.GetValue(e) is true)
            .SelectMany(sheet => sheet.GetVisualTreeDescendants().OfType<Element>().Where(shown.Contains))
            .Select(e => e.BindingContext)
            .Where(c => c is not null && c != page.BindingContext)
            .Distinct()!;
    }

    public Task<string> DescribeAsync() => platform.RunAsync(() =>
    {
        var text = new StringBuilder();
        if (CurrentPage is not { } page)
            return "page: (none)";
        var stack = page.Navigation.NavigationStack.Select(p => p.GetType().Name);
        text.AppendLine($"page: {page.GetType().Name}  [{string.Join(" > ", stack)}]");
        Describe(text, page.BindingContext, "  ");
        foreach (var part in Parts(page))
        {
            text.AppendLine($"part: {part.GetType().Name}");
            Describe(text, part, "  ");
        }
        foreach (var sheet in OpenSheets(page))
        {
            text.AppendLine($"sheet: {sheet.GetType().Name}");
            Describe(text, sheet, "  ");
        }
        return text.ToString().TrimEnd();
    });

    private static void Describe(StringBuilder text, object? model, string indent)
    {
        if (model is null)
            return;
        var commands = new List<string>();
        // The toolkit's own bookkeeping (HasErrors) is left out; the app's view models show the state.
        foreach (var property in model.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.GetIndexParameters().Length == 0 && p.DeclaringType?.Assembly != typeof(CommunityToolkit.Mvvm.ComponentModel.ObservableObject).Assembly))
        {
            var value = property.GetValue(model);
            if (value is ICommand)
                commands.Add(property.Name.EndsWith("Command") ? property.Name[..^7] : property.Name);
            else if (IsSimple(property.PropertyType))
                text.AppendLine($"{indent}{property.Name} = {Show(value)}");
            else if (value is IDictionary dictionary)
                foreach (DictionaryEntry entry in dictionary)
                    text.AppendLine($"{indent}{property.Name}[{entry.Key}] = {Show(entry.Value)}");
            else if (value is IEnumerable items and not string)
                text.AppendLine($"{indent}{property.Name} = [{string.Join(", ", items.Cast<object>().Select(Name))}]");
            else if (value is INotifyPropertyChanged and not BindableObject && value.GetType().GetProperty("IsOpen") is null)
            {
                // A part object (the error handler) shows only when something in it is set.
                var shown = value.GetType().GetProperties().Where(p => IsSimple(p.PropertyType) && p.GetIndexParameters().Length == 0)
                    .Select(p => (p.Name, Value: p.GetValue(value))).ToList();
                if (shown.Any(p => p.Value is not (null or false or "")))
                    text.AppendLine($"{indent}{property.Name}: {string.Join(", ", shown.Select(p => $"{p.Name} = {Show(p.Value)}"))}");
            }
        }
        if (commands.Count > 0)
            text.AppendLine($"{indent}commands: {string.Join(", ", commands)}");
    }

    private static bool IsSimple(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
            || type == typeof(DateTime) || type == typeof(TimeSpan) || type == typeof(Guid);
    }

    private static string Show(object? value)
    {
        var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        var line = text.Split('\n')[0].TrimEnd('\r');
        return line.Length > 160 ? line[..160] + "…" : line;
    }

    private static string Name(object item) =>
        Show(item.GetType().GetProperty("Title")?.GetValue(item) ?? item.GetType().GetProperty("Name")?.GetValue(item) ?? item);

    /// <summary>
    /// Prints each toast as a page's toast host shows it, one line: its kind (the state whose colour
    /// the host gives it) and its text.
    /// </summary>
    public Task WatchToastsAsync(TextWriter output) => platform.RunAsync(() =>
    {
        var colorOf = typeof(ToastHost).GetMethod("ResolveColor", BindingFlags.Static | BindingFlags.NonPublic)!;
        Microsoft.Maui.Controls.Application.Current!.DescendantAdded += (_, e) =>
        {
            if (e.Element is not View { Parent.Parent: ToastHost } toast)
                return;
            var color = toast.GetVisualTreeDescendants().OfType<ToastIndicator>().First().FillColor;
            var kind = Enum.GetValues<ToastState>().Cast<ToastState?>().FirstOrDefault(state => color.Equals(colorOf.Invoke(null, [state])));
            output.WriteLine($"toast: {kind} {string.Join(" ", toast.GetVisualTreeDescendants().OfType<Label>().Select(l => l.Text))}");
        };
        return true;
    });

    /// <summary>
    /// Waits until the screen stops changing (at most a few seconds), then returns it with any error
    /// that escaped on the UI thread.
    /// </summary>
    public async Task<string> SettleAsync(int maxMilliseconds = 3000)
    {
        var last = await DescribeAsync();
        for (var waited = 0; waited < maxMilliseconds; waited += 250)
        {
            await Task.Delay(250);
            var now = await DescribeAsync();
            if (now == last)
                break;
            last = now;
        }
        while (platform.Errors.TryDequeue(out var error))
            last += $"\n! {error.GetType().Name}: {error.Message}";
        return last;
    }

    /// <summary>
    /// A tap on the control bound to the command: the open sheet's or the page's view model command,
    /// else the command of the listed item with that title (a card in a list), else a control's own.
    /// </summary>
    public Task TapAsync(string name, string? argument) => platform.RunAsync(async () =>
    {
        var targets = Targets(ref name);
        var commandName = name.EndsWith("Command") ? name : name + "Command";
        foreach (var target in targets)
        {
            if (target.GetType().GetProperty(commandName)?.GetValue(target) is ICommand command)
            {
                await RunAsync(command, argument, targets);
                return;
            }
        }
        foreach (var target in targets)
            foreach (var property in target.GetType().GetProperties())
                if (property.GetValue(target) is IEnumerable items and not string)
                    foreach (var item in items.Cast<object>())
                        if (Name(item) == name && item.GetType().GetProperties().Select(p => p.GetValue(item)).OfType<ICommand>().FirstOrDefault() is { } itemCommand)
                        {
                            await RunAsync(itemCommand, argument, targets);
                            return;
                        }
        // A control that carries its own command (a header's exit or back button).
        foreach (var control in CurrentPage is { } page ? Shown(page).OfType<VisualElement>() : [])
            if (control.GetType().GetProperty(commandName)?.GetValue(control) is ICommand controlCommand)
            {
                await RunAsync(controlCommand, argument, targets);
                return;
            }
        throw new InvalidOperationException($"nothing to tap named {name}");
    });

    private static async Task RunAsync(ICommand command, string? text, IEnumerable<object> targets)
    {
        var argument = Argument(command, text, targets);
        if (!command.CanExecute(argument))
            throw new InvalidOperationException("that control is disabled");
        if (command is CommunityToolkit.Mvvm.Input.IAsyncRelayCommand async)
            await async.ExecuteAsync(argument);
        else
            command.Execute(argument);
    }

    /// <summary>
    /// The typed argument as the command takes it: converted to its parameter type (a number, an
    /// enum by name, a bool), or, where it takes an item of a list the screen shows (a log entry, an
    /// account row), the item at that index of the list.
    /// </summary>
    private static object? Argument(ICommand command, string? text, IEnumerable<object> targets)
    {
        var type = command.GetType();
        while (type is not null && !(type.IsGenericType && type.GetGenericArguments().Length == 1))
            type = type.BaseType;
        var parameter = type?.GetGenericArguments()[0];
        if (text is null || parameter is null || parameter == typeof(string) || parameter == typeof(object))
            return text;
        if (IsSimple(parameter))
            return ConvertTo(text, parameter);
        var index = int.Parse(text, CultureInfo.InvariantCulture);
        foreach (var target in targets)
            foreach (var property in target.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0))
                if (property.GetValue(target) is IList list && list.GetType().GetInterfaces().Any(i => i.IsGenericType
                    && i.GetGenericTypeDefinition() == typeof(IEnumerable<>) && parameter.IsAssignableFrom(i.GetGenericArguments()[0])))
                    return index < list.Count ? list[index] : throw new InvalidOperationException($"{property.Name} has {list.Count} items");
        throw new InvalidOperationException($"no list of {parameter.Name} is shown");
    }

    /// <summary>Typing into the field bound to the property (a dotted path reaches a part form).</summary>
    public Task SetAsync(string path, string value) => platform.RunAsync(() =>
    {
        foreach (var target in Targets(ref path))
        {
            object? owner = target;
            var names = path.Split('.');
            foreach (var part in names[..^1])
                owner = owner?.GetType().GetProperty(part)?.GetValue(owner);
            if (owner?.GetType().GetProperty(names[^1]) is { CanWrite: true } property)
            {
                property.SetValue(owner, ConvertTo(value, property.PropertyType));
                return true;
            }
        }
        throw new InvalidOperationException($"no field bound to {path}");
    });

    private static object? ConvertTo(string value, Type type)
    {
        var target = Nullable.GetUnderlyingType(type) ?? type;
        if (value.Length == 0 && (target != type || !type.IsValueType))
            return target == typeof(string) ? "" : null;
        if (target.IsEnum)
            return Enum.Parse(target, value, ignoreCase: true);
        if (target == typeof(object))
            return value;
        return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A keyboard-wedge scanner as the keyboard hook delivers it on the UI thread: each character
    /// to the scanner input, then the Enter key.
    /// </summary>
    public Task ScanAsync(string barcode) => platform.RunAsync(() =>
    {
        var input = platform.App!.Services.GetRequiredService<IBarcodeScannerInput>();
        foreach (var character in barcode)
            input.TryHandleCharacter(character);
        return input.TryHandleVirtualKey(VirtualKey.Enter);
    });
}
