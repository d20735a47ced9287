/*
 * Shell code-behind that only loads its layout defined in XAML.
 */
namespace Lanvitra.Talnelor.Client;
public partial class AppShell : Shell
{
	public AppShell()
	{
		InitializeComponent();
	}
}
