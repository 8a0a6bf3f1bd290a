using System.Globalization;
using Microsoft.Maui.Controls;
using Valtetec.Kiosk.Common.Contracts.Enums;
using Valtetec.Kiosk.Common.MAUI.Converters;
using Valtetec.Kiosk.Common.MAUI.Interaction;
using Valtetec.Kiosk.Common.MAUI.ViewModels;
using static Valtetec.Kiosk.Common.MAUI.Controls.ComboBox;
using Loc = Valtetec.Kiosk.Common.MAUI.Localization.Localization;

namespace Valtetec.Kiosk.Tests.CommonMaui;

/// <summary>
/// Same collection as the other MAUI tests, so this class never runs alongside them.
/// </summary>
[Collection("Maui")]
public sealed class CommonMauiRulesTests(MauiAppFixture host)
{
    [Fact]
    public void Converters_clamp_ratios_and_translate_keys_and_levels()
    {
        // The factory returns null for any other key, and the converters then fall back to the key
        // itself, as the Warning case shows.
        Loc.Instance.RegisterResourceFactory((key, _) => key switch { "Settings" => "تنظیمات", "Error" => "خطا", _ => null! });
        Assert.Equal("تنظیمات", new TranslateConverter().Convert("Settings", typeof(string), null, CultureInfo.InvariantCulture));
        Assert.Equal("خطا", new EnumToColor().Convert(Microsoft.Extensions.Logging.LogLevel.Error, typeof(string), null, CultureInfo.InvariantCulture));
        Assert.Equal("Warning", new EnumToColor().Convert(Microsoft.Extensions.Logging.LogLevel.Warning, typeof(string), null, CultureInfo.InvariantCulture));

        var converter = new RatioClampConverter();
        // Options are "ratio|minimum|maximum": the value is multiplied by the ratio and then
        // clamped to the range.
        object? Convert(object? value, string? options) => converter.Convert(value!, typeof(double), options!, CultureInfo.InvariantCulture);

        // 50 × 0.5 = 25; 1000 × 0.5 = 500 clamps down to 100; 0 clamps up to 10.
        Assert.Equal(25d, Convert(50, "0.5|10|100"));
        Assert.Equal(100d, Convert(1000d, "0.5|10|100"));
        Assert.Equal(10d, Convert(0, "0.5|10|100"));
        // A non-numeric value gives the minimum.
        Assert.Equal(10d, Convert("wide", "0.5|10|100"));
        // A minimum above the maximum, or a missing part, leaves the binding untouched.
        Assert.Same(Binding.DoNothing, Convert(50, "0.5|100|10"));
        Assert.Same(Binding.DoNothing, Convert(50, "0.5|10"));
    }

    [Fact]
    public async Task Enum_list_feeds_the_combo_box_which_selects_by_value_both_ways()
    {
        Loc.Instance.RegisterResourceFactory((key, _) => key == "LogLevelTypes_Error" ? "خطا" : null!);
        var items = (List<ComboItem<object>>)new EnumToListConverter().Convert(typeof(LogLevelTypes), typeof(object), "EnumNameAndKey", CultureInfo.InvariantCulture);
        Assert.Equal(Enum.GetValues<LogLevelTypes>().Length, items.Count);
        Assert.Equal("خطا", items.Single(i => LogLevelTypes.Error.Equals(i.ID)).Name);
        Assert.Equal("LogLevelTypes_Warning", items.Single(i => LogLevelTypes.Warning.Equals(i.ID)).Name);
        Assert.Null(new EnumToListConverter().Convert("not a type", typeof(object), null!, CultureInfo.InvariantCulture));

        await host.Platform.RunAsync(() =>
        {
            var combo = new Valtetec.Kiosk.Common.MAUI.Controls.ComboBox { SelectedValuePath = "ID", DisplayMemberPath = "Name" };
            // The value is set before any items exist and is matched once ItemsSource arrives.
            combo.SelectedValue = LogLevelTypes.Error;
            combo.ItemsSource = items;
            Assert.Equal("خطا", ((ComboItem<object>)combo.SelectedItem!).Name);

            combo.SelectedItem = items[0];
            // The first enum value is Trace; selecting its item writes that item's ID back to
            // SelectedValue.
            Assert.Equal(LogLevelTypes.Trace, combo.SelectedValue);
            return true;
        });
    }

    [Fact]
    public async Task Theme_colour_from_the_manager_settings_becomes_AppPrimary()
    {
        // The colour is stored without a leading '#'; the AppPrimary resource read back carries
        // one.
        await host.Get<MediatR.ISender>().Send(new Valtetec.Kiosk.Application.Settings.SetManagerAppearanceSettingsCommand.SetManagerAppearanceSettingsCommand("C50F13", false));
        await host.Get<Valtetec.Kiosk.Common.MAUI.Theme.AppThemeService>().InitializeAsync();
        Assert.True(await host.WaitAsync(() => Microsoft.Maui.Controls.Application.Current!.Resources.TryGetValue("AppPrimary", out var color)
            && ((Microsoft.Maui.Graphics.Color)color).ToArgbHex() == "#C50F13"));
    }

    [Fact]
    public async Task Counter_field_steps_within_its_range()
    {
        await host.Platform.RunAsync(() =>
        {
            // 5 + 4 = 9, then 13 clamps to End 10; -3 clamps up to Start 1, and decreasing from
            // Start stays at 1.
            var counter = new Valtetec.Kiosk.Common.MAUI.Controls.CounterField { Start = 1, End = 10, Step = 4, Value = 5 };
            counter.IncreaseCommand.Execute(null);
            Assert.Equal(9, counter.Value);
            counter.IncreaseCommand.Execute(null);
            Assert.Equal(10, counter.Value);
            counter.Value = -3;
            Assert.Equal(1, counter.Value);
            counter.DecreaseCommand.Execute(null);
            Assert.Equal(1, counter.Value);
            return true;
        });
    }

    [Fact]
    public async Task Timer_runner_fires_once_unless_disabled_stopped_or_kept_alive()
    {
        var interaction = new UserInteractionService();
        var fired = 0;
        InactivityTimerRunner Runner(bool enabled) => new(interaction, () => enabled, () => TimeSpan.FromMilliseconds(200), () => { fired++; return Task.CompletedTask; });

        var running = Runner(true);
        Runner(false).Start();
        var stopped = Runner(true);
        running.Start();
        stopped.Start();
        stopped.Stop();
        // Only the enabled runner that was never stopped fires within 300 ms of its 200 ms
        // timeout.
        await Task.Delay(300);
        Assert.Equal(1, fired);

        // Touches 160 ms apart (the service drops touches closer than 150 ms) keep restarting the wait.
        running.Start();
        for (var i = 0; i < 3; i++)
        {
            await Task.Delay(160);
            interaction.NotifyUserInteraction();
        }
        Assert.Equal(1, fired);
        await Task.Delay(300);
        Assert.Equal(2, fired);
        running.Stop();
    }
}
