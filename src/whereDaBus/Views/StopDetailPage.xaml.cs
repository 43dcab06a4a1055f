/*
 * Shows an editable form for the stop the app holds in StopToEdit. On appearing it clones that
 * stop, fills a position picker with 1-based positions up to the saved-stop count, and loads the
 * clone into the form. On save the form values become a new stop that replaces StopToEdit and may
 * replace the AM or PM stop number. The new stop is then sent as an UpdateStopMessage before
 * navigating to the SavedStops route.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using whereDaBus.Models;

namespace whereDaBus.Views;

public partial class StopDetailPage
{
    private readonly App? app;
    /// <summary>
    /// Picker text, such as "AM", as of the last selection-change handler run; it stays empty until
    /// that handler runs.
    /// </summary>
    private string AmPmDropListValue = "";
    /// <summary>
    /// One 1-based position per saved stop, shared with the position picker as its item source.
    /// </summary>
    private readonly List<int> posList = new();
    private Stop? oldStop;
    private Stop? stop;

    public StopDetailPage()
    {
        app = Application.Current as App;
        InitializeComponent();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // With no stop pending, the form and title keep whatever they showed before.
        stop = app!.StopToEdit;
        if (stop != null)
        {
            BindingContext = stop;
            InitializeStopDetails();
            ((AppShell)Shell.Current).UpdateTitle("Edit Stop " + stop.StopNumber);
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        CloseEditStopTab();
    }

    private void CloseEditStopTab()
    {
        // Every shell item, section and content is searched, so the edit tab is hidden wherever it
        // sits in the shell.
        foreach (ShellItem item in Shell.Current.Items)
        {
            foreach (ShellSection section in item.Items)
            {
                foreach (ShellContent content in section.Items)
                {
                    if (content.Route == "StopDetailPage")
                    {
                        content.IsVisible = false;
                    }
                }
            }
        }
    }

    private void InitializeStopDetails()
    {
        var numStops = app!.StopsSavedCount;
        posList.Clear();
        for (var i = 0; i < numStops; i++)
        {
            posList.Add(i + 1);
        }

        Console.WriteLine("NUMBER OF STOPS:" + posList.Count);
        // The clone, not the live stop, fills the form.
        oldStop = stop!.Clone();
        FormStopPosition.ItemsSource = posList;
        PopulateForm(oldStop);
    }

    private void PopulateForm(Stop stop)
    {
        // Positions are 1-based and picker indexes 0-based: position 3 selects index 2.
        FormStopPosition.SelectedIndex = stop.Position - 1;
        FormStopNumber.Text = stop.StopNumber;
        FormStopName.Text = stop.StopName;
        Lat.Text = stop.Lat;
        Lon.Text = stop.Lon;
        FormCustomName.Text = stop.CustomName;
        AmPmChoice.SelectedItem = stop.AmPmBlank.ToUpper();
    }

    private async Task EditStop(Stop stop)
    {
        var selectedIndex = FormStopPosition.SelectedIndex;
        var newStop = new Stop
        {
            Position = selectedIndex + 1,
            StopNumber = FormStopNumber.Text,
            StopName = FormStopName.Text,
            Lat = Lat.Text,
            Lon = Lon.Text,
            CustomName = FormCustomName.Text,
            AmPmBlank = AmPmDropListValue.ToLower()
        };

        app!.StopToEdit = newStop;

        // Only an AM stop number that is already set is replaced; a null AmStop stays null.
        if (AmPmDropListValue.Equals("AM", StringComparison.CurrentCultureIgnoreCase) && app!.AmStop != null)
            app!.AmStop = newStop.StopNumber;

        if (AmPmDropListValue.Equals("PM", StringComparison.CurrentCultureIgnoreCase) && app!.PmStop != null)
            app!.PmStop = newStop.StopNumber;

        WeakReferenceMessenger.Default.Send(new UpdateStopMessage(newStop));
        await Shell.Current.GoToAsync("//SavedStops");
    }

    private void Picker_SelectedIndexChanged(object? sender, EventArgs? e)
    {
        AmPmDropListValue = AmPmChoice.Items[AmPmChoice.SelectedIndex];
    }

    private async void Button_Clicked(object? sender, EventArgs? e)
    {
        if (oldStop != null)
        {
            await EditStop(oldStop);
        }
    }
}
