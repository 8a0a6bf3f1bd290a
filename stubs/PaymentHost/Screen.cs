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
        if (((BindableObject)page).BindingContext is { } vm)
            yield return vm;
        foreach (var part in Parts(page))
            yield return part;
    }

    /// <summary>Parts of the page with view models of their own (a tab's form).</summary>
    private static IEnumerable<object> Parts(Page page) =>
        page.GetVisualTreeDescendants().OfType<BindableObject>().Select(e => e.BindingContext)
            .Where(c => c is Valtetec.Kiosk.Common.MAUI.ViewModels.IBaseViewModel && c != ((BindableObject)page).BindingContext
                && c.GetType().GetProperty("IsOpen") is null)
            .Distinct()!;

    /// <summary>Sheets are the page's parts bound to an object whose IsOpen is true.</summary>
    private static IEnumerable<object> OpenSheets(Page page) =>
        page.GetVisualTreeDescendants().OfType<BindableObject>().Select(e => e.BindingContext)
            .Where(c => c is not null && c != ((BindableObject)page).BindingContext
                && c.GetType().GetProperty("IsOpen")?.GetValue(c) is true)
            .Distinct()!;

    public Task<string> DescribeAsync() => platform.RunAsync(() =>
    {
        var text = new StringBuilder();
        if (CurrentPage is not { } page)
            return "page: (none)";
        var stack = page.Navigation.NavigationStack.Select(p => p.GetType().Name);
        text.AppendLine($"page: {page.GetType().Name}  [{string.Join(" > ", stack)}]");
        Describe(text, ((BindableObject)page).BindingContext, "  ");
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
        foreach (var toast in page.GetVisualTreeDescendants().OfType<Valtetec.Kiosk.Common.MAUI.Controls.ToastHost>()
            .SelectMany(h => h.GetVisualTreeDescendants().OfType<Label>()).Where(l => !string.IsNullOrEmpty(l.Text)))
            text.AppendLine($"toast: {toast.Text}");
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
                await RunAsync(command, argument);
                return;
            }
        }
        foreach (var target in targets)
            foreach (var property in target.GetType().GetProperties())
                if (property.GetValue(target) is IEnumerable items and not string)
                    foreach (var item in items.Cast<object>())
                        if (Name(item) == name && item.GetType().GetProperties().Select(p => p.GetValue(item)).OfType<ICommand>().FirstOrDefault() is { } itemCommand)
                        {
                            await RunAsync(itemCommand, argument);
                            return;
                        }
        // A control that carries its own command (a header's exit or back button).
        foreach (var control in CurrentPage?.GetVisualTreeDescendants().OfType<VisualElement>() ?? [])
            if (control.GetType().GetProperty(commandName)?.GetValue(control) is ICommand controlCommand)
            {
                await RunAsync(controlCommand, argument);
                return;
            }
        throw new InvalidOperationException($"nothing to tap named {name}");
    });

    private static async Task RunAsync(ICommand command, string? argument)
    {
        if (!command.CanExecute(argument))
            throw new InvalidOperationException("that control is disabled");
        if (command is CommunityToolkit.Mvvm.Input.IAsyncRelayCommand async)
            await async.ExecuteAsync(argument);
        else
            command.Execute(argument);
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
