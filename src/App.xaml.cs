namespace Lanvitra.Talnelor.Client;
public partial class App : Application
{
	public App()
	{
		InitializeComponent();
	}

	/// <summary>
	/// The app's single window holds the shell that hosts MainPage.
	/// </summary>
	protected override Window CreateWindow(IActivationState? activationState)
	{
		return new Window(new AppShell());
	}
}
