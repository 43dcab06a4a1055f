/*
 * Builds the stop arrivals page in code: a five-row main grid holding the title bar, column
 * headers, pull-to-refresh arrival list, refresh and reminder strip, and banner ad, with each
 * named element registered for lookup by name.
 */
using Microsoft.Maui.Controls;
using Plugin.MauiMTAdmob.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Graphics;

namespace whereDaBus.Views;
public partial class StopArrivals : ContentPage
{
    private RowDefinition AlertGridRow;
    private RowDefinition adRowHeight;
    private Grid TopGrid;
    private Label TitleStopName;
    private Label TitleStopNumber;
    private ImageButton weatherIcon;
    private ListView ThisArrivalList;
    private Grid alarmGrid;
    private ProgressBar refreshProgressBar;
    private Grid arrivalGrid;
    private MTAdView whereDaBusAd;
    private Grid ReleaseNotesOverlay;
    private Label ReleaseNotesTitle;
    private Label ReleaseNotesContent;

    /// <summary>
    /// The release notes overlay is added to the root grid after the main grid, so when shown it
    /// draws over the whole page.
    /// </summary>
    private void InitializeComponent()
    {
        INameScope nameScope = NameScope.GetNameScope(this) ?? new NameScope();
        NameScope.SetNameScope(this, nameScope);

        var rootGrid = new Grid();

        AlertGridRow = new RowDefinition { Height = new GridLength(40) };
        adRowHeight = new RowDefinition { Height = new GridLength(60) };

        var mainGrid = new Grid
        {
            ColumnSpacing = 0,
            RowSpacing = 0,
            Padding = new Thickness(0),
            Margin = new Thickness(0),
            BackgroundColor = Colors.White
        };
        mainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
        mainGrid.RowDefinitions.Add(AlertGridRow);
        mainGrid.RowDefinitions.Add(adRowHeight);

        // Title bar with stop name, stop number and weather button
        TopGrid = new Grid
        {
            StyleId = "TopGrid",
            ColumnSpacing = 0,
            RowSpacing = 0,
            BackgroundColor = Colors.Green,
            Padding = new Thickness(4, 0, 4, 0)
        };
        Grid.SetColumn(TopGrid, 0);
        Grid.SetRow(TopGrid, 0);
        TopGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        TopGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
        TopGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });
        TopGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });

        TitleStopName = new Label
        {
            StyleId = "TitleStopName",
            FontSize = Device.GetNamedSize(NamedSize.Header, typeof(Label)),
            TextColor = Colors.White,
            FontAttributes = FontAttributes.Bold,
            Text = "",
            LineBreakMode = LineBreakMode.NoWrap
        };
        Grid.SetColumn(TitleStopName, 0);
        Grid.SetRow(TitleStopName, 0);
        TopGrid.Children.Add(TitleStopName);

        TitleStopNumber = new Label
        {
            StyleId = "TitleStopNumber",
            FontSize = Device.GetNamedSize(NamedSize.Header, typeof(Label)),
            TextColor = Colors.White,
            Text = ""
        };
        Grid.SetColumn(TitleStopNumber, 0);
        Grid.SetRow(TitleStopNumber, 1);
        TopGrid.Children.Add(TitleStopNumber);

        weatherIcon = new ImageButton
        {
            StyleId = "weatherIcon",
            IsVisible = true,
            Margin = new Thickness(0, 0, 10, 0)
        };
        Grid.SetColumn(weatherIcon, 1);
        Grid.SetRow(weatherIcon, 0);
        Grid.SetRowSpan(weatherIcon, 2);
        weatherIcon.Clicked += WeatherDetailsPopup;
        TopGrid.Children.Add(weatherIcon);

        mainGrid.Children.Add(TopGrid);

        // Column headers
        var headerGrid = new Grid
        {
            BackgroundColor = new Color(0.8f, 0.8f, 0.8f, 1f),
            HorizontalOptions = LayoutOptions.Fill
        };
        Grid.SetColumn(headerGrid, 0);
        Grid.SetRow(headerGrid, 1);
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

        var routeHeader = new Label
        {
            Text = "Route name",
            HorizontalTextAlignment = TextAlignment.Start,
            VerticalTextAlignment = TextAlignment.Center,
            FontSize = Device.GetNamedSize(NamedSize.Header, typeof(Label)),
            TextColor = Colors.Black
        };
        Grid.SetColumn(routeHeader, 0);
        headerGrid.Children.Add(routeHeader);

        var dueHeader = new Label
        {
            Text = "Due in",
            HorizontalTextAlignment = TextAlignment.End,
            VerticalTextAlignment = TextAlignment.Center,
            FontSize = Device.GetNamedSize(NamedSize.Header, typeof(Label)),
            TextColor = Colors.Black
        };
        Grid.SetColumn(dueHeader, 1);
        headerGrid.Children.Add(dueHeader);

        mainGrid.Children.Add(headerGrid);

        // Arrivals list
        ThisArrivalList = new ListView { StyleId = "ThisArrivalList" };
        ThisArrivalList.SetBinding(ListView.ItemsSourceProperty, "ArrivalObservableCollection");
        ThisArrivalList.HasUnevenRows = true;
        ThisArrivalList.VerticalOptions = LayoutOptions.Fill;
        Grid.SetColumn(ThisArrivalList, 0);
        Grid.SetRow(ThisArrivalList, 2);
        ThisArrivalList.HorizontalOptions = LayoutOptions.Fill;
        ThisArrivalList.BackgroundColor = Colors.White;
        ThisArrivalList.Margin = new Thickness(6, 1, 2, 1);
        ThisArrivalList.ItemTemplate = new DataTemplate(CreateArrivalCell);
        ThisArrivalList.IsPullToRefreshEnabled = true;
        ThisArrivalList.Refreshing += ThisArrivalList_Refreshing;
        mainGrid.Children.Add(ThisArrivalList);

        // Refresh progress and arrival reminder notice
        alarmGrid = new Grid
        {
            StyleId = "alarmGrid",
            Margin = new Thickness(6, 0, 6, 4)
        };
        Grid.SetColumn(alarmGrid, 0);
        Grid.SetRow(alarmGrid, 3);
        alarmGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });
        alarmGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        alarmGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(18) });
        alarmGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });

        var refreshLabel = new Label
        {
            Text = "Refresh",
            FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)),
            HorizontalTextAlignment = TextAlignment.Center,
            TextColor = Colors.Green,
            HeightRequest = 18,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        Grid.SetColumn(refreshLabel, 0);
        Grid.SetRow(refreshLabel, 0);
        alarmGrid.Children.Add(refreshLabel);

        refreshProgressBar = new ProgressBar
        {
            StyleId = "refreshProgressBar",
            ProgressColor = Colors.Green,
            Margin = new Thickness(6, 0, 6, 0),
            Progress = 0
        };
        Grid.SetColumn(refreshProgressBar, 1);
        Grid.SetRow(refreshProgressBar, 0);
        alarmGrid.Children.Add(refreshProgressBar);

        arrivalGrid = new Grid
        {
            StyleId = "arrivalGrid",
            BackgroundColor = Colors.White
        };
        Grid.SetRow(arrivalGrid, 1);
        Grid.SetColumn(arrivalGrid, 0);
        Grid.SetColumnSpan(arrivalGrid, 2);

        var reminderLabel = new Label
        {
            Text = "Arrival Reminder running, tap to cancel",
            TextColor = Colors.White,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center
        };
        arrivalGrid.Children.Add(reminderLabel);
        alarmGrid.Children.Add(arrivalGrid);

        mainGrid.Children.Add(alarmGrid);

        // Banner ad
        whereDaBusAd = new MTAdView { StyleId = "whereDaBusAd" };
        Grid.SetColumn(whereDaBusAd, 0);
        Grid.SetRow(whereDaBusAd, 4);
        whereDaBusAd.SetValue(MTAdView.AdsIdProperty, "<ADMOB_AD_UNIT_ID>");
        mainGrid.Children.Add(whereDaBusAd);

        rootGrid.Children.Add(mainGrid);

        // Release notes overlay
        ReleaseNotesOverlay = new Grid
        {
            StyleId = "ReleaseNotesOverlay",
            BackgroundColor = new Color(0f, 0f, 0f, 0.5019608f),
            IsVisible = false,
            IsClippedToBounds = true,
            InputTransparent = false
        };

        var notesBorder = new Border
        {
            BackgroundColor = Colors.White,
            Padding = new Thickness(10),
            Margin = new Thickness(8),
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            Stroke = Brush.Black
        };

        var notesStack = new StackLayout();

        var buttonGrid = new Grid
        {
            VerticalOptions = LayoutOptions.Start,
            Padding = new Thickness(4)
        };
        buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        buttonGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

        var laterButton = new Button
        {
            Text = "Later",
            TextColor = Colors.White,
            BackgroundColor = Colors.Blue
        };
        laterButton.Clicked += CloseButton_Clicked;
        laterButton.HorizontalOptions = LayoutOptions.Start;
        Grid.SetColumn(laterButton, 0);
        buttonGrid.Children.Add(laterButton);

        var dismissButton = new Button
        {
            Text = "Dismiss",
            TextColor = Colors.White,
            BackgroundColor = Colors.Blue
        };
        dismissButton.Clicked += CloseButton2_Clicked;
        dismissButton.HorizontalOptions = LayoutOptions.End;
        Grid.SetColumn(dismissButton, 1);
        buttonGrid.Children.Add(dismissButton);

        notesStack.Children.Add(buttonGrid);

        var notesScroll = new ScrollView
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Always,
            HeightRequest = 500,
            BackgroundColor = Colors.White
        };

        var notesContentStack = new StackLayout { VerticalOptions = LayoutOptions.Fill };

        ReleaseNotesTitle = new Label
        {
            StyleId = "ReleaseNotesTitle",
            Text = "Update notes",
            TextColor = Colors.Black,
            FontAttributes = FontAttributes.Bold,
            FontSize = Device.GetNamedSize(NamedSize.Header, typeof(Label))
        };
        notesContentStack.Children.Add(ReleaseNotesTitle);

        ReleaseNotesContent = new Label
        {
            StyleId = "ReleaseNotesContent",
            TextColor = Colors.Black,
            FontSize = Device.GetNamedSize(NamedSize.Body, typeof(Label)),
            Padding = new Thickness(0, 0, 50, 0)
        };
        notesContentStack.Children.Add(ReleaseNotesContent);

        notesScroll.Content = notesContentStack;
        notesStack.Children.Add(notesScroll);
        notesBorder.Content = notesStack;
        ReleaseNotesOverlay.Children.Add(notesBorder);
        rootGrid.Children.Add(ReleaseNotesOverlay);

        nameScope.RegisterName("AlertGridRow", AlertGridRow);
        nameScope.RegisterName("adRowHeight", adRowHeight);
        nameScope.RegisterName("TopGrid", TopGrid);
        nameScope.RegisterName("TitleStopName", TitleStopName);
        nameScope.RegisterName("TitleStopNumber", TitleStopNumber);
        nameScope.RegisterName("weatherIcon", weatherIcon);
        nameScope.RegisterName("ThisArrivalList", ThisArrivalList);
        nameScope.RegisterName("alarmGrid", alarmGrid);
        nameScope.RegisterName("refreshProgressBar", refreshProgressBar);
        nameScope.RegisterName("arrivalGrid", arrivalGrid);
        nameScope.RegisterName("whereDaBusAd", whereDaBusAd);
        nameScope.RegisterName("ReleaseNotesOverlay", ReleaseNotesOverlay);
        nameScope.RegisterName("ReleaseNotesTitle", ReleaseNotesTitle);
        nameScope.RegisterName("ReleaseNotesContent", ReleaseNotesContent);

        Content = rootGrid;
    }
}
