using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using LauncherAvalonia.Backend;

namespace LauncherAvalonia;

public partial class App
{
	public override void Initialize() => PopulateTheme(null!, this);

	public override void OnFrameworkInitializationCompleted()
	{
		// The data folder and the string tables are read by the stores and windows that the main
		// window creates, so both are set up first; a root that a data move left behind is
		// confirmed (and the old one cleaned up) before anything opens it.
		DataDirectoryService.Initialize();
		DataDirectoryService.ConfirmCurrentRootReady();
		Localization.Initialize(CultureInfo.CurrentUICulture.Name);
		AppBackend.Init(BackendConfig.Current.LoggedIn ? new RemoteSyncStore() : null);
		if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
		{
			var main = new MainWindow();
			desktop.MainWindow = main;
			// Closing hides windows to the tray; the tray's Exit ends the program.
			desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
			if (Program.SelfTestDialogs) Avalonia.Threading.Dispatcher.UIThread.Post(() => _ = main.RunDialogSelfTest());
			// The first start asks where to keep the data, over the opened window.
			else main.Opened += async (_, _) => await DataDirectoryService.ShowInitialSelectionAsync(main);
		}
		base.OnFrameworkInitializationCompleted();
	}
}
