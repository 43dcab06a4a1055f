using whereDaBus.Models;
using whereDaBus.Services;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
#if ANDROID
using Application = Microsoft.Maui.Controls.Application;
#endif

namespace whereDaBus.Views;

public partial class SearchStops : ContentPage
{
	StopPinsRootObject rootStopPins;
	List<StopPins> myStopPins;
    App app;

    public SearchStops()
	{
        app = Application.Current as App;
        InitializeComponent();

        myStopPins = [];
        rootStopPins = new StopPinsRootObject();
        DownloadPinData();

        try
        {
            searchText.Text = "";
            findStop.ItemsSource = GetStops();
        }
        catch (Exception)
        {
        }


        try
        {
            DownloadPinData();
        }
        catch (Exception)
        {
        }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        AppShell shell = (AppShell)Shell.Current;
        shell.UpdateTitle("Search for Stops");
    }
    private IEnumerable<StopPins> GetStops(string searchText = null)
    {
        if (string.IsNullOrWhiteSpace(searchText))
                return null;
        else
            return myStopPins.Where(c =>
                            c.StopName.ToLower().Contains(searchText.ToLower()) || c.StopNumber.Contains(searchText));
    }

    private void DownloadPinData()
    {
        LoadResourceJson loadResourceJson = new LoadResourceJson();
        string json = loadResourceJson.LoadResourceJsonFile();

        if (json == null)
            return;

        rootStopPins = JsonConvert.DeserializeObject<StopPinsRootObject>(json);
        if (rootStopPins != null)
        { 
            myStopPins = new List<StopPins>(rootStopPins.Stops);
        }
    }

    private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
    {
        findStop.ItemsSource = GetStops(e.NewTextValue);
    }

    private async void FindStop_ItemTapped(object sender, ItemTappedEventArgs e)
    {
        if (e.Item == null)
            return;
        StopPins stopHit = e.Item as StopPins;

        Stop myRequestedStop = new Models.Stop()
            {
            StopName = stopHit.StopName,
            StopNumber = stopHit.StopNumber,
            Lat = stopHit.Lat.ToString(),
            Lon = stopHit.Lon.ToString()
        };

        app.RequestedStop = myRequestedStop;
        WeakReferenceMessenger.Default.Send(new RequestedStopMessage(myRequestedStop));

        findStop.SelectedItem = null;
        searchText.Text = string.Empty;
        await Shell.Current.GoToAsync("//StopArrivals");
    }
}
