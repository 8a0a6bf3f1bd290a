/*
 * Code-behind for a XAML field control. It declares FieldName, Label and ContainerFlowDirection as
 * bindable properties for the markup to bind against. The constructor loads that markup.
 */
namespace Valtetec.Kiosk.Common.MAUI.Controls;

public partial class Field
{
    public static readonly BindableProperty FieldNameProperty =
        BindableProperty.Create(
            nameof(FieldName),
            typeof(string),
            typeof(Field)
        );

    public static readonly BindableProperty LabelProperty = BindableProperty.Create(
        nameof(Label),
        typeof(string),
        typeof(Field)
    );

    public static readonly BindableProperty ContainerFlowDirectionProperty =
        BindableProperty.Create(
            nameof(ContainerFlowDirection),
            typeof(FlowDirection),
            typeof(Field)
        );

    public string FieldName
    {
        // No default is given, so this reads null until a value is set, despite the non-nullable
        // string type.
        get => (string)GetValue(FieldNameProperty);
        set => SetValue(FieldNameProperty, value);
    }

    public string? Label
    {
        get => (string?)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public FlowDirection? ContainerFlowDirection
    {
        get => (FlowDirection?)GetValue(ContainerFlowDirectionProperty);
        set => SetValue(ContainerFlowDirectionProperty, value);
    }

    public Field()
    {
        // This builds the XAML-declared children, so code that touches named elements must run
        // after it.
        InitializeComponent();
    }
}
