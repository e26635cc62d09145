using System.Globalization;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace LauncherAvalonia;

public partial class App
{
	public override void Initialize() => PopulateTheme(null!, this);

	public override void OnFrameworkInitializationCompleted()
	{
		// The data folder and the string tables are read by the stores and windows that the main
		// window creates, so both are set up first.
		DataDirectoryService.Initialize();
		Localization.Initialize(CultureInfo.CurrentUICulture.Name);
		if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
		{
			var main = new MainWindow();
			desktop.MainWindow = main;
			if (Program.SelfTestDialogs) Avalonia.Threading.Dispatcher.UIThread.Post(() => _ = main.RunDialogSelfTest());
		}
		base.OnFrameworkInitializationCompleted();
	}
}
