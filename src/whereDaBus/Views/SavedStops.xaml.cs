/*
 * Keeps the page's list of saved stops in step with a JSON string held on the App object. It loads
 * that string into an observable collection when the page is built. It then changes the collection
 * when add, delete, update or requested-stop messages arrive through the weak-reference messenger,
 * or when the user deletes, edits, drags or taps a stop. Each path that changes the collection
 * writes the whole list back as JSON through ModifySavedStops and gives the list view a fresh copy
 * from ReturnSortedList. The App's AmStop and PmStop numbers are shared state that decide which
 * stops are marked "am" or "pm".
 */
using CommunityToolkit.Mvvm.Messaging;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using whereDaBus.Models;

namespace whereDaBus.Views;

public partial class SavedStops : ContentPage
{
    private readonly App app;
    /// <summary>
    /// Backing store for every change; after each change the code-behind hands the list view a new
    /// sorted copy rather than this collection, so changing the collection alone does not reorder
    /// what is shown.
    /// </summary>
    public ObservableCollection<Stop> MySavedStopsList { get; }
    /// <summary>
    /// Set when a drag begins so OnDrop knows which stop is being moved.
    /// </summary>
    private Stop _draggedStop;
    AppShell appShell = new AppShell();
    public SavedStops()
    {
        // The App instance holds the saved-stops JSON and the am/pm stop numbers that every
        // handler reads or writes, so construction stops here without it.
        app = Application.Current as App;
        if (app == null)
            throw new InvalidOperationException("Application.Current is null.");

        // InitializeComponent must run before InitializeStops, because loading writes to stopList
        // and NoStopsAlertBlock, which come from the XAML.
        InitializeComponent();
        // The collection must exist before loading, since LoadMySavedStopsList clears and fills
        // it.
        MySavedStopsList = new ObservableCollection<Stop>();
        InitializeStops();
        RegisterMessages();
    }
    protected override void OnAppearing()
    {
        base.OnAppearing();
        ((AppShell)Shell.Current).UpdateTitle("My Stops");
    }
    private void RegisterMessages()
    {
        WeakReferenceMessenger.Default.Register<StopRefreshMessage>(this, (r, m) =>
        {
        });

        WeakReferenceMessenger.Default.Register<AddStopMessage>(this, OnAddStopMessageReceived);
        WeakReferenceMessenger.Default.Register<DeleteStopMessage>(this, OnDeleteStopMessageReceived);
        WeakReferenceMessenger.Default.Register<UpdateStopMessage>(this, OnUpdateStopMessageReceived);
        WeakReferenceMessenger.Default.Register<RequestedStopMessage>(this, OnRequestedStopMessageReceived);
    }
    private void InitializeStops()
    {
        LoadMySavedStopsList();
        // The hint shown depends only on whether any stop was loaded.
        NoStopsAlertBlock.Text = MySavedStopsList.Count == 0 ? "You have no saved stops, Tap the search icon in the bottom of the screen to find stops" : "Drag and drop to re-order stops";
    }
    public void LoadMySavedStopsList()
    {
        // A null root or a missing Stops list leaves the collection empty, so the count stored on
        // the App becomes 0.
        MyStopsRoot root = JsonConvert.DeserializeObject<MyStopsRoot>(app.MySavedStopsAsString);
        MySavedStopsList.Clear();
        if (root != null && root.Stops != null)
        {
            foreach (Stop stop in root.Stops)
            {
                // The marks come from the App's AmStop and PmStop numbers, not only from the JSON.
                // A stop matching AmStop gets "am" even if it also matches PmStop, and other stops
                // keep whatever AmPmBlank the JSON held.
                if (stop.StopNumber.Equals(app.AmStop))
                    stop.AmPmBlank = "am";
                else if(stop.StopNumber.Equals(app.PmStop))
                    stop.AmPmBlank = "pm";
                MySavedStopsList.Add(stop);
            }
        }
        app.StopsSavedCount = MySavedStopsList.Count;
        stopList.ItemsSource = ReturnSortedList(MySavedStopsList);
    }
    private void OnAddStopMessageReceived(object recipient, AddStopMessage message)
    {
        // Adds only when no saved stop has the same StopNumber, so a repeated add still saves and
        // refreshes but leaves the count unchanged. A new stop with Position 0 is shown after all
        // positioned stops.
        if (MySavedStopsList.All(s => !s.StopNumber.Equals(message?.Value?.StopNumber)))
        {
            MySavedStopsList.Add(message.Value);
        }
        NoStopsAlertBlock.Text = MySavedStopsList.Count == 0 ? "You have no saved stops, Tap the search icon in the bottom of the screen to find stops" : "Drag and drop to re-order stops";
        ModifySavedStops(MySavedStopsList);
        stopList.ItemsSource = ReturnSortedList(MySavedStopsList);
    }
    private void OnDeleteStopMessageReceived(object recipient, DeleteStopMessage message)
    {
        Stop stop = message.Value;
        //We delete the stop, the pm/am has to go too
        if (app.AmStop.Equals(stop.StopNumber))
            app.AmStop = "";
        if (app.PmStop.Equals(stop.StopNumber))
            app.PmStop = "";

        // Remove uses the stop's equality; if nothing matches, the list is unchanged but is still
        // saved and refreshed.
        MySavedStopsList.Remove(message.Value);
        NoStopsAlertBlock.Text = MySavedStopsList.Count == 0 ? "You have no saved stops, Tap the search icon in the bottom of the screen to find stops" : "Drag and drop to re-order stops";
        ModifySavedStops(MySavedStopsList);
        stopList.ItemsSource = ReturnSortedList(MySavedStopsList);
    }
    private void OnUpdateStopMessageReceived(object recipient, UpdateStopMessage message)
    {
        Stop thisStop = message.Value;
        // An "am" or "pm" request takes that mark from every saved stop and records the updated
        // stop's number on the App, so only the incoming stop carries it afterward.
        bool AmRequest = thisStop.AmPmBlank.Equals("am");
        bool PmRequest = thisStop.AmPmBlank.Equals("pm");
        if (AmRequest)
        {
            foreach (Stop s in MySavedStopsList.Where(s => s.AmPmBlank.Equals("am")))
                s.AmPmBlank = "";
            app.AmStop = thisStop.StopNumber;
        }  
        if (PmRequest)
        {
            foreach (Stop s in MySavedStopsList.Where(s => s.AmPmBlank.Equals("pm")))
                s.AmPmBlank = "";
            app.PmStop = thisStop.StopNumber;
        }
        // The old entry is found by StopNumber, so message.Value replaces it even when it is a
        // different object.
        List<Stop> updatedList = MySavedStopsList.Where(s => !s.StopNumber.Equals(thisStop.StopNumber)).ToList();
        List<Stop> sortedList = updatedList.Where(s => s.Position > 0).OrderBy(s => s.Position).ToList();
        List<Stop> zeroStops = updatedList.Where(s => s.Position == 0).ToList();
        // Inserting at a taken position moves that stop and every later positioned stop up by one.
        // Example: other stops at 1, 2, 3 and the updated stop arriving at 2 gives 1, 3, 4, and
        // the updated stop takes 2.
        if (sortedList.Any (s => s.Position == thisStop.Position))
        {
            foreach (Stop s in sortedList.Where(s => s.Position >= thisStop.Position))
                s.Position += 1;
        }
        sortedList.Add(thisStop);
        sortedList = sortedList.OrderBy(s=>s.Position).ToList();
        //Add the 0 stops sorted by when they were added.
        int maxPosition = sortedList.Max(s => s.Position) + 1;
        foreach (Stop s in zeroStops)
            s.Position = maxPosition++;
        // The collection is rebuilt with positioned stops first, then the newly numbered ones,
        // which matches the order ReturnSortedList gives.
        MySavedStopsList.Clear();
        foreach (Stop stop in sortedList)
        {
            MySavedStopsList.Add(stop);
        }
        foreach (Stop stop in zeroStops)
        {
            MySavedStopsList.Add(stop);
        }
        ModifySavedStops(MySavedStopsList);
        stopList.ItemsSource = ReturnSortedList(MySavedStopsList);
    }
    private void OnUpdateStopMessageReceived_OLD2(object recipient, UpdateStopMessage message)
    {
        Stop thisStop = message.Value;
        bool AmRequest = thisStop.AmPmBlank.Equals("am");
        bool PmRequest = thisStop.AmPmBlank.Equals("pm");
        if (AmRequest)
        {
            foreach (Stop s in MySavedStopsList.Where(s => s.AmPmBlank.Equals("am")))
                s.AmPmBlank = "";
            app.AmStop = thisStop.StopNumber;
        }  
        if (PmRequest)
        {
            foreach (Stop s in MySavedStopsList.Where(s => s.AmPmBlank.Equals("pm")))
                s.AmPmBlank = "";
            app.PmStop = thisStop.StopNumber;
        }
        List<int> unUsedPositions = Enumerable.Range(1, MySavedStopsList.Count + 1).ToList();
        // If the passed in value is not already 0
        if (thisStop.Position > 0)
            unUsedPositions.Remove(thisStop.Position);

        List<Stop> updatedList = MySavedStopsList.Where(s => !s.StopNumber.Equals(thisStop.StopNumber)).OrderBy(s => s.Position).ToList();
        // Loop through the list assigning each stop a position - excluding the
        // one we are trying to set to 0.
        foreach (Stop stop in updatedList)
        {
            if (AmRequest && stop.AmPmBlank.Equals("am"))
                stop.AmPmBlank = "";
            if (PmRequest && stop.AmPmBlank.Equals("pm"))
                    stop.AmPmBlank = "";
            // If you already have a position strip it out.
            if (unUsedPositions.Contains(stop.Position))
            {
                unUsedPositions.Remove(stop.Position);
            }
            else
            {
                // position the stop to another number. Remove it from unused 
                stop.Position = unUsedPositions.First();
                unUsedPositions.Remove(stop.Position);
            }
        }
        thisStop.Position = unUsedPositions.FirstOrDefault();
        MySavedStopsList.Clear();
        foreach (Stop stop in updatedList)
        {
            MySavedStopsList.Add(stop);
        }
        MySavedStopsList.Add(thisStop);
        //We should update the source.
        ModifySavedStops(MySavedStopsList);
        stopList.ItemsSource = ReturnSortedList(MySavedStopsList);
    }
    private void OnUpdateStopMessageReceived_OLD(object recipient, UpdateStopMessage message)
    {
        Stop thisStop = message.Value;
        bool AmRequest = thisStop.AmPmBlank.Equals("am");
        bool PmRequest = thisStop.AmPmBlank.Equals("pm");
        if (AmRequest)
        {
            foreach (Stop s in MySavedStopsList.Where(s => s.AmPmBlank.Equals("am")))
                s.AmPmBlank = "";
            app.AmStop = thisStop.StopNumber;
        }  
        if (PmRequest)
        {
            foreach (Stop s in MySavedStopsList.Where(s => s.AmPmBlank.Equals("pm")))
                s.AmPmBlank = "";
            app.PmStop = thisStop.StopNumber;
        }
        int[] unUsedPositions = Enumerable.Range(1, MySavedStopsList.Count + 1).ToArray();
        // If the passed in value is not already 0
        if (thisStop.Position > 0)
            unUsedPositions = unUsedPositions.Except(new[] { thisStop.Position }).ToArray();

        List<Stop> updatedList = MySavedStopsList.Where(s => !s.StopNumber.Equals(thisStop.StopNumber)).OrderBy(s => s.Position).ToList();
        // Loop through the list assigning each stop a position - excluding the
        // one we are trying to set to 0.
        foreach (Stop stop in updatedList)
        {
            if (AmRequest && stop.AmPmBlank.Equals("am"))
                stop.AmPmBlank = "";
            if (PmRequest && stop.AmPmBlank.Equals("pm"))
                    stop.AmPmBlank = "";
            // position the stop to another number. It will never be stop.Position == 0
            stop.Position = unUsedPositions.First();
            unUsedPositions = unUsedPositions.Except(new[] { stop.Position }).ToArray();
        }
        thisStop.Position = unUsedPositions.FirstOrDefault(n => n != 0);
        MySavedStopsList.Clear();
        foreach (Stop stop in updatedList)
        {
            MySavedStopsList.Add(stop);
        }
        MySavedStopsList.Add(thisStop);
        //We should update the source.
        ModifySavedStops(MySavedStopsList);
        stopList.ItemsSource = ReturnSortedList(MySavedStopsList);
    }
    private void OnRequestedStopMessageReceived(object recipient, RequestedStopMessage message)
    {
        // Stores the stop requested by another sender on the App.
        app.RequestedStop = message.Value;
    }
    private void DeleteItem_Clicked(object sender, EventArgs e)
    {
        if (sender is ImageButton button)
        {
            if (button.CommandParameter is Stop thisStop)
            {
                string message = "This will delete " + thisStop.StopName + " from your saved stops, are you sure?";
                // Deletion waits for the user to confirm in RemoveYesOrNo.
                RemoveYesOrNo(message, thisStop);
            }
        }
    }
    private async void RemoveYesOrNo(string message, Stop stop)
    {
        bool responseYes = await this.DisplayAlert("Warning", message, "Yes", "No");
        if (responseYes)
        {
            //We delete the stop, the pm/am has to go too
            if (app.AmStop.Equals(stop.StopNumber))
                app.AmStop = "";
            if (app.PmStop.Equals(stop.StopNumber))
                app.PmStop = "";
            // The removal itself happens in OnDeleteStopMessageReceived, which this page receives
            // through the messenger.
            WeakReferenceMessenger.Default.Send(new DeleteStopMessage(stop));
        }
    }
    private async void EditItem_Clicked(object sender, EventArgs e)
    {
        if (sender is ImageButton button)
        {
            if (button.CommandParameter is Stop thisStop)
            {
                // Stores the stop on the App before asking the shell field to open the edit page
                // for it.
                app.StopToEdit = thisStop;
                await appShell.LoadEditPage(thisStop);
            }
        }
    }
    protected List<Stop> ReturnSortedList(IEnumerable<Stop> list)
    {
        // Positive positions come first in ascending order, then zero positions in input order.
        // Example: positions 0, 3, 1, 0 give 1, 3, 0, 0. A negative position passes neither
        // filter.
        var listWithPositions = list.Where(s => s.Position > 0).OrderBy(s => s.Position);
        var listWithZero = list.Where(s => s.Position == 0);
        return listWithPositions.Concat(listWithZero).ToList();
    }
    protected List<Stop> ReturnSortedListOLD(IEnumerable<Stop> list)
    {
        return list.OrderBy(s => s.Position == 0)
        .ThenBy(s => s.Position)
        .ToList();
    }
    protected void ModifySavedStops(ObservableCollection<Stop> mySavedStopsList)
    {
        // An anonymous object with a Stops property gives the same JSON shape that
        // LoadMySavedStopsList reads back as MyStopsRoot.
        var newRoot = new { Stops = mySavedStopsList };
        string updatedStops = JsonConvert.SerializeObject(newRoot);
        app.MySavedStopsAsString = updatedStops;
        // The count comes from the field, not the argument; every call here passes
        // MySavedStopsList, so the two agree.
        app.StopsSavedCount = MySavedStopsList.Count;
    }
    void OnDragStarting(object sender, DragStartingEventArgs e)
    {
        if (sender is Grid grid && grid.BindingContext is Stop stop)
        {
            _draggedStop = stop;
            // The stop also goes into the drag data under "Stop", but OnDrop reads the field
            // instead.
            e.Data.Properties["Stop"] = stop;
        }
    }
    void OnDragOver(object sender, DragEventArgs e)
    {
    }
    void OnDrop(object sender, DropEventArgs e)
    {
        // A drop with no drag started on this page is ignored.
        if (_draggedStop == null) return;

        if (sender is Grid grid && grid.BindingContext is Stop targetStop)
        {
            // The collection is first put in the order on screen, so the indexes are the ones the
            // user sees.
            List<Stop> shownStops = ReturnSortedList(MySavedStopsList);
            for (int i = 0; i < shownStops.Count; i++)
                MySavedStopsList.Move(MySavedStopsList.IndexOf(shownStops[i]), i);
            int oldIndex = MySavedStopsList.IndexOf(_draggedStop);
            int newIndex = MySavedStopsList.IndexOf(targetStop);

            // If either stop is not in the collection, nothing changes and nothing is saved.
            if (oldIndex == -1 || newIndex == -1)
                return;

            // Move puts the dragged stop at the target's index and shifts the stops between them.
            // Example: dragging A onto C in A, B, C gives B, C, A. Every stop, including those at
            // 0, is then numbered 1 to n in that order.
            MySavedStopsList.Move(oldIndex, newIndex);
            for (int i = 0; i < MySavedStopsList.Count; i++)
            {
                MySavedStopsList[i].Position = i + 1;
            }
            ModifySavedStops(MySavedStopsList);
            stopList.ItemsSource = ReturnSortedList(MySavedStopsList);
        }
    }
    async void TapGestureRecognizer_Tapped(object sender, TappedEventArgs e)
    {
        if (sender is Grid grid && grid.BindingContext is Stop stop)
        {
            // The tapped stop is stored on the App, then an absolute Shell route replaces the
            // navigation stack with the StopArrivals page.
            app.RequestedStop = stop;
            stopList.SelectedItem = null;
            await Shell.Current.GoToAsync("//StopArrivals");
        }
    }
}
