/*
 * Shows the feedback page with a new FeedbackViewModel and sets the shell title whenever it
 * appears.
 */
using whereDaBus.ViewModels;

namespace whereDaBus.Views;

public partial class Feedback : ContentPage
{
	public Feedback()
	{
		InitializeComponent();
		BindingContext = new FeedbackViewModel();
	}

	protected override void OnAppearing()
	{
		base.OnAppearing();
		((AppShell)Shell.Current).UpdateTitle("Feedback");
	}
}
