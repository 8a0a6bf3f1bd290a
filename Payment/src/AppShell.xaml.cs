/*
 * Shell subclass that only loads its XAML-defined layout when constructed.
 */
namespace Payment;

public partial class AppShell : Shell
{
	public AppShell()
	{
		InitializeComponent();
	}
}
