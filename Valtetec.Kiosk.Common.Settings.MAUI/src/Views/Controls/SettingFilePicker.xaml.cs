/*
 * Lets the user pick an image file or clear the choice, and exposes it through a two-way bindable
 * property so a bound settings value follows the control.
 */
using System.Windows.Input;
using Microsoft.Maui.Storage;

namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Controls;

public partial class SettingFilePicker : ContentView
{
    /// <summary>
    /// Guards against opening a second picker while one is pending; it is reset once the
    /// picker returns or fails.
    /// </summary>
    private bool _isPicking = false;

    public SettingFilePicker()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The two-way default lets values set by the commands flow back to the bound source without
    /// the binding naming a mode.
    /// </summary>
    public static readonly BindableProperty SelectedFileProperty =
        BindableProperty.Create(
            nameof(SelectedFile),
            typeof(FileResult),
            typeof(SettingFilePicker),
            null,
            BindingMode.TwoWay,
            null, null, null);

    public FileResult? SelectedFile
    {
        get => (FileResult?)GetValue(SelectedFileProperty);
        set => SetValue(SelectedFileProperty, value);
    }

    public ICommand SelectFileCommand
    {
        get => new Command(async () =>
        {
            // A second tap while the picker is open returns at once, so each instance has at most
            // one pending pick.
            if (_isPicking) return;
            _isPicking = true;
            try
            {
                var result = await FilePicker.Default.PickAsync(new PickOptions
                {
                    FileTypes = FilePickerFileType.Images,
                    PickerTitle = "انتخاب تصویر"
                });
                SelectedFile = result;
            }
            catch (Exception)
            {
            }
            finally
            {
                // Reset on every path, so a pick that throws does not block later picks.
                _isPicking = false;
            }
        });
    }
    public ICommand DeleteFileCommand
    {
        get => new Command(async () =>
        {
            // Clearing the property also clears the bound source through the two-way binding.
            SelectedFile = null;
        });
    }
}
