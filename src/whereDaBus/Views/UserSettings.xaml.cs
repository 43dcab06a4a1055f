/*
 * Settings page that binds a new UserSettingsViewModel and sets the shell title to "Settings"
 * whenever shown.
 */
using whereDaBus.ViewModels;

namespace whereDaBus.Views;

public partial class UserSettings : ContentPage
{
	public UserSettings()
	{
		InitializeComponent();
		// Each page instance creates its own view model, so instances share no binding state.
		BindingContext = new UserSettingsViewModel();
	}

	protected override void OnAppearing()
	{
		base.OnAppearing();

		// Update the title
        ((AppShell)Shell.Current).UpdateTitle("Settings");
	}
}
