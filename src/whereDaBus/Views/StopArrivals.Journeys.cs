/*
 * Keeps a stop page's live arrival list and its one arrival alarm up to date. Each incoming stop
 * visit is cleaned up, given countdown and lateness text, then merged into
 * ArrivalObservableCollection by its DatedVehicleJourneyRef, or added if its route isn't hidden;
 * journeys whose expected time has passed are then dropped. Tapping a row opens an action sheet
 * that can hide a route, clear filters, open the map, or set or cancel the alarm. Alarm state is
 * shared through app.TimeForNotification, the alert fields on app and the _timer field, with
 * DateTime.MinValue meaning no alarm is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Newtonsoft.Json;
using whereDaBus.Controls;
using whereDaBus.Models;
using whereDaBus.Services;

namespace whereDaBus.Views;

public partial class StopArrivals : ContentPage
{
	private void ProcessMonitoredStop(MonitoredStopVisit monitoredStop)
	{
		DateTime aimedArrivalTime = monitoredStop.MonitoredVehicleJourney.MonitoredCall.AimedArrivalTime;
		DateTime latestExpectedArrivalTime = monitoredStop.MonitoredVehicleJourney.MonitoredCall.LatestExpectedArrivalTime;
		// Negative confidence values are clamped to 0, and only a level of exactly 1 shows the GPS
		// icon.
		int confidenceLevel = (monitoredStop.MonitoredVehicleJourney.ConfidenceLevel > 0) ? monitoredStop.MonitoredVehicleJourney.ConfidenceLevel : 0;
		string gpsImageName = (confidenceLevel == 1) ? "gps.png" : "nogps.png";
		// The first two location items are treated as latitude and longitude; null ones become
		// "NA", which the "Show on map" handler checks for before it tries to plot.
		if (monitoredStop.MonitoredVehicleJourney.VehicleLocation.Items[0] == null)
		{
			monitoredStop.MonitoredVehicleJourney.VehicleLocation.Items[0] = "NA";
		}
		if (monitoredStop.MonitoredVehicleJourney.VehicleLocation.Items[1] == null)
		{
			monitoredStop.MonitoredVehicleJourney.VehicleLocation.Items[1] = "NA";
		}
		// A default (unset) expected time falls back to the timetabled time, so journeys without a
		// live estimate still get a countdown and stay listed until that time.
		if (latestExpectedArrivalTime == default(DateTime))
		{
			monitoredStop.MonitoredVehicleJourney.MonitoredCall.LatestExpectedArrivalTime = aimedArrivalTime;
		}
		// This uses the local copy read before the fallback, so it gives the same result as the
		// updated value: with aimed 10:05 and no expected time, the countdown runs to 10:05.
		TimeSpan timespan = (latestExpectedArrivalTime == default(DateTime)) ? aimedArrivalTime - DateTime.Now : latestExpectedArrivalTime - DateTime.Now;
		monitoredStop.MonitoredVehicleJourney.HrsVisible = true;
		// ThisStyle must be set before UpdateArrivalTimes, because that method writes SecTextSize
		// onto this style object.
		monitoredStop.MonitoredVehicleJourney.ThisStyle = SetMyStyle();
		UpdateArrivalTimes(monitoredStop.MonitoredVehicleJourney, timespan);
		monitoredStop.MonitoredVehicleJourney.GPSImageName = gpsImageName;
		monitoredStop.MonitoredVehicleJourney.SpotterView = app.SpotterEnabled;
		string route = monitoredStop.MonitoredVehicleJourney.LineRef?.Value ?? "";
		string uniqueId = monitoredStop.MonitoredVehicleJourney.FramedVehicleJourneyRef?.DatedVehicleJourneyRef;
		// A null uniqueId matches nothing, so journeys without a reference are always treated as
		// new and added, unless their route is hidden.
		MonitoredVehicleJourney shownJourney = ArrivalObservableCollection.FirstOrDefault(item => uniqueId != null && item.FramedVehicleJourneyRef?.DatedVehicleJourneyRef == uniqueId);
		// A journey already on screen is updated in place rather than replaced, so the list keeps
		// its existing row object.
		if (shownJourney != null)
		{
			shownJourney.MonitoredCall.LatestExpectedArrivalTime = monitoredStop.MonitoredVehicleJourney.MonitoredCall.LatestExpectedArrivalTime;
			shownJourney.MonitoredCall.AimedArrivalTime = monitoredStop.MonitoredVehicleJourney.MonitoredCall.AimedArrivalTime;
			shownJourney.HrsVisible = monitoredStop.MonitoredVehicleJourney.HrsVisible;
			shownJourney.GPSImageName = gpsImageName;
			shownJourney.ThisStyle = monitoredStop.MonitoredVehicleJourney.ThisStyle;
			shownJourney.SpotterView = app.SpotterEnabled;
			UpdateArrivalTimes(shownJourney, timespan);
		}
		else if (!Hiddenroutes.Contains(route))
		{
			ArrivalObservableCollection.Add(monitoredStop.MonitoredVehicleJourney);
		}
		// Removal is based on the latest expected time, which falls back to the aimed time above.
		List<MonitoredVehicleJourney> passedJourneys = ArrivalObservableCollection.Where(item => !IsStillValid(item)).ToList();
		foreach (MonitoredVehicleJourney journey in passedJourneys)
		{
			ArrivalObservableCollection.Remove(journey);
		}
	}

	private bool IsStillValid(MonitoredVehicleJourney journey)
	{
		// A journey stays listed only while its latest expected time is still in the future; the
		// fallback in ProcessMonitoredStop means this is the aimed time when no estimate came in.
		return journey.MonitoredCall.LatestExpectedArrivalTime > DateTime.Now;
	}

	private void UpdateArrivalTimes(MonitoredVehicleJourney vehicleJourney, TimeSpan timespan)
	{
		// By default the text is hours (blank when zero), two-digit minutes and two-digit seconds,
		// e.g. 0h 3m 7s gives "", "03", "07".
		string hourUntilArrive = ((timespan.Hours > 0) ? timespan.Hours.ToString("0") : "");
		string minUntilArrive = timespan.Minutes.ToString("00");
		string secondsUntilArrive = timespan.Seconds.ToString("00");
		if (app != null && app.StyleChoiceEnabled)
		{
			// With the style option on, the display changes at 1 and 5 minutes: 40 s shows ">1
			// min" at size 14, 3m 7s shows "3:" "07" at size 22, and 12m 40s shows "12" "min" at
			// size 18.
			if (timespan.TotalMinutes < 1.0)
			{
				minUntilArrive = ">1";
				secondsUntilArrive = "min";
				// The text size is set on the row's own style.
				vehicleJourney.ThisStyle.SecTextSize = 14.0;
			}
			else if (timespan.TotalMinutes < 5.0)
			{
				minUntilArrive = timespan.Minutes.ToString("0") + ":";
				secondsUntilArrive = timespan.Seconds.ToString("00");
				vehicleJourney.ThisStyle.SecTextSize = 22.0;
			}
			else
			{
				hourUntilArrive = ((timespan.Hours > 0) ? (timespan.Hours.ToString("0") + ":") : "");
				minUntilArrive = timespan.Minutes.ToString("0");
				secondsUntilArrive = "min";
				vehicleJourney.ThisStyle.SecTextSize = 18.0;
			}
		}
		vehicleJourney.HourUntilArrive = hourUntilArrive;
		vehicleJourney.MinUntilArrive = minUntilArrive;
		vehicleJourney.SecondsUntilArrive = secondsUntilArrive;
		// A positive value means the bus is expected before its timetabled time. Example: aimed
		// 10:05 and expected 10:08 gives -180 s, shown as "3 min late" in red.
		double totalSeconds = (vehicleJourney.MonitoredCall.AimedArrivalTime - vehicleJourney.MonitoredCall.LatestExpectedArrivalTime).TotalSeconds;
		string lateText = "On time";
		string lateColor = "blue";
		// The thresholds are uneven: exactly +60 s counts as early but exactly -60 s is still "On
		// time". The int cast truncates, so -150 s shows "2 min late".
		if (totalSeconds >= 60.0)
		{
			lateText = $"{(int)(totalSeconds / 60.0)} min early";
			lateColor = "green";
		}
		else if (totalSeconds < -60.0)
		{
			lateText = $"{Math.Abs((int)(totalSeconds / 60.0))} min late";
			lateColor = "red";
		}
		vehicleJourney.LateText = lateText;
		vehicleJourney.LateColor = lateColor;
	}

	private void SetLastStop(Stop stop)
	{
		if (app != null)
		{
			// A new Stop is built so app.CurrentStop is a separate object from the one passed in;
			// it is then broadcast and saved as JSON.
			app.CurrentStop = new Stop
			{
				StopNumber = stop.StopNumber,
				StopName = stop.StopName,
				Lat = stop.Lat,
				Lon = stop.Lon,
				CustomName = stop.CustomName,
				Position = stop.Position,
				AmPmBlank = stop.AmPmBlank
			};
			WeakReferenceMessenger.Default.Send(new AddStopMessage(app.CurrentStop));
			app.CurrentStopJSONString = JsonConvert.SerializeObject(app.CurrentStop);
		}
	}

	private async void NoArrivalsReturned(string message)
	{
		// Resets the load attempt counter so a later request starts counting again.
		stopLoadAttempts = 0;
		TitleStopName.Text = "No live data for " + app.RequestedStop.StopNumber;
		TitleStopNumber.Text = "← select stop or use search ↗";
		string URL = "http://www.adelaidemetro.com.au/stops/view/" + app.RequestedStop.StopNumber;
		// "Yes" opens the stop's page on the Adelaide Metro website in the browser; "Cancel"
		// leaves the page as it is.
		if (await DisplayAlert("No real-time data", message, "Yes", "Cancel"))
		{
			await Launcher.OpenAsync(new Uri(URL));
		}
	}

	private async void ThisArrivalList_ItemTapped(object sender, ItemTappedEventArgs e)
	{
		if (e.Item is MonitoredVehicleJourney routeDetails)
		{
			// The case labels below must match the option strings built by BuildPopupOptions
			// exactly. "Close" or a dismissed sheet matches no case and does nothing.
			string action = await DisplayActionSheet("Route options", "Close", null, BuildPopupOptions().ToArray());
			switch (action)
			{
			case "Hide this route":
				HideRoute(routeDetails);
				break;
			case "Clear filters":
				ClearFilters();
				break;
			case "Set arrival alarm":
				if (app != null)
				{
					ReminderAlarm(routeDetails, app.AlarmIntervalValue);
				}
				break;
			case "1 min alarm":
				ReminderAlarm(routeDetails, 1.0);
				break;
			case CANCEL_STRING:
				AlertTimerCancelQuestion();
				break;
			case "Show on map":
				// The "NA" markers come from ProcessMonitoredStop; if either coordinate is
				// missing, an alert is shown instead of the map.
				if (routeDetails.VehicleLocation != null && routeDetails.VehicleLocation.Items != null && (routeDetails.VehicleLocation.Items[0].Equals("NA") || routeDetails.VehicleLocation.Items[1].Equals("NA")))
				{
					string route = (routeDetails.LineRef == null) ? "" : routeDetails.LineRef.Value;
					await DisplayAlert("Sorry!", "The location of " + route + " has not been provided by Adelaide Metro at this time", "Ok");
				}
				else
				{
					ShowOnMap(routeDetails);
				}
				break;
			}
		}
		((ListView)sender).SelectedItem = null;
	}

	private async void ClearFilters()
	{
		if (_filteredRoutes.AnyHiddenRoutes())
		{
			if (await DisplayAlert("Hidden routes", _filteredRoutes.HiddenRoutesAsString(), "Clear list?", "Cancel"))
			{
				ClearSavedRoutes();
			}
		}
		else
		{
			await DisplayAlert("Information", "There are no hidden routes", "Ok");
		}
	}

	private void ThisArrivalList_ItemSelected(object sender, SelectedItemChangedEventArgs e)
	{
		ThisArrivalList.SelectedItem = null;
	}

	private void ThisArrivalList_Refreshing(object sender, EventArgs e)
	{
		// EndRefresh runs only after ProcessStops completes, so the pull-to-refresh spinner stays
		// up until the list has been reloaded.
		MainThread.InvokeOnMainThreadAsync(async delegate
		{
			await ProcessStops();
			ThisArrivalList.EndRefresh();
		});
	}

	private async void HideRoute(MonitoredVehicleJourney routeDetails)
	{
		// The confirmation is shown only when the journey has a route value, and only a "Yes" adds
		// that route to the hidden list.
		if (routeDetails.LineRef != null && routeDetails.LineRef.Value != null && await DisplayAlert("Confirm", "Hide " + routeDetails.LineRef.Value + " from view?", "Yes", "No"))
		{
			_filteredRoutes.AddHiddenStop(routeDetails.LineRef.Value);
		}
	}

	public void ClearSavedRoutes()
	{
		_filteredRoutes.ClearAllHiddenRoutes();
	}

	private async void ShowOnMap(MonitoredVehicleJourney routeDetails)
	{
		// A failed parse leaves the value at 0, and 0 for either coordinate is treated as no
		// location, so "NA" items also end up here.
		double.TryParse(routeDetails.VehicleLocation.Items[0].ToString(), out double busLat);
		double.TryParse(routeDetails.VehicleLocation.Items[1].ToString(), out double busLon);
		if (busLat == 0.0 || busLon == 0.0)
		{
			await DisplayAlert("Location Error", "The location of this bus has not been provided by Adelaide Metro at this time", "OK");
			return;
		}
		app.ShowBus = new ShowBus
		{
			BusNumber = routeDetails.LineRef.Value,
			BusLat = busLat,
			BusLon = busLon,
			StopName = routeDetails.MonitoredCall.StopPointName[0].Value,
			StopLat = Convert.ToDouble(routeDetails.MonitoredCall.VehicleLocationAtStop.Items[0]),
			StopLon = Convert.ToDouble(routeDetails.MonitoredCall.VehicleLocationAtStop.Items[1])
		};
		// The map page reads the bus and stop positions from app.ShowBus, which is set just above.
		await Shell.Current.GoToAsync("////MapPage");
	}

	private void StartTimerIfNeeded()
	{
		if (app == null)
		{
			return;
		}
		// Restores the red banner and the timer for an alarm that is still in the future; an alarm
		// that has expired or been cleared (MinValue) just hides the banner.
		TimeSpan timeSpan = app.TimeForNotification - DateTime.Now;
		if (timeSpan.TotalSeconds > 0.0)
		{
			_timer = new System.Timers.Timer(timeSpan.TotalSeconds);
			_timer.Elapsed += OnTimerElapsed;
			_timer.Start();
			AlertTimerVisibility(true);
		}
		else
		{
			AlertTimerVisibility(false);
		}
	}

	private async void ReminderAlarm(MonitoredVehicleJourney routeDetails, double minsWarning)
	{
		if (app == null || routeDetails == null || routeDetails.MonitoredCall == null)
		{
			return;
		}

		DateTime currentTime = DateTime.Now;

		// Calculate notifyTime by subtracting the warning minutes from the arrival time
		DateTime arrivalTime = routeDetails.MonitoredCall.LatestExpectedArrivalTime;

		// minsWarning is cast to int before it is multiplied, so 2.5 minutes becomes 120 s.
		// Example: arrival 10:20:00 with a 5-minute warning gives a reminder at 10:15:00.
		notifyTime = CalculateReminderTime(arrivalTime, (int)minsWarning * 60);
		app.TimeForNotification = notifyTime;

		// Calculate the duration until the reminder should be triggered
		double secondsUntilReminder = CalculateSecondsUntilReminder();

		// If the reminder time is already past, or more than 30 minutes away, the alarm is
		// rejected and TimeForNotification is reset so no alarm stays pending.
		if (notifyTime <= currentTime)
		{
			app.TimeForNotification = DateTime.MinValue;
			await DisplayAlert("Sorry", "There is less than " + minsWarning + " minutes until this arrival", "Ok");
		}
		else if (notifyTime > currentTime.AddSeconds(1800))
		{
			app.TimeForNotification = DateTime.MinValue;
			await DisplayAlert("Sorry", "Alarms must be within 30 minutes of arrival", "Ok");
		}
		else
		{
			// Without a route there is no alarm, so the notification time is cleared before returning.
			if (routeDetails.LineRef == null || routeDetails.LineRef.Value == null)
			{
				app.TimeForNotification = DateTime.MinValue;
				return;
			}
			
				// These fields supply the route and minutes for the text in ShowMessage and the
				// cancel prompt.
				app.AlertRoute = routeDetails.LineRef.Value;
				app.AlertRouteTime = (int)minsWarning;
				app.AlertRouteAlarmDueTime = arrivalTime.ToString();
				app.NotificationSetAt = DateTime.Now;
			
			try
			{
				_timer = new System.Timers.Timer(secondsUntilReminder);
				_timer.Elapsed += OnTimerElapsed;
				_timer.Start();
				AlertTimerVisibility(true);
				// Other listeners are told the reminder time through the messenger once the local
				// timer is running.
				WeakReferenceMessenger.Default.Send(new ArrivalNotificationStartMessage(notifyTime));
			}
			catch (ArgumentOutOfRangeException ex)
			{
				// If the timer can't be created or started, the alarm state is reset and the
				// exception message is shown.
				if (_timer != null)
				{
					_timer.Stop();
					_timer.Dispose();
				}
				app.TimeForNotification = DateTime.MinValue;
				app.NotificationSetAt = DateTime.MinValue;
				await DisplayAlert("Error", ex.Message, "OK");
			}
		}
	}

	/// <summary>
	/// Elapsed runs on a thread-pool thread, so the banner change and the alert (in ShowMessage)
	/// are dispatched to the UI thread.
	/// </summary>
	private void OnTimerElapsed(object sender, ElapsedEventArgs e)
	{
		if (app == null)
		{
			return;
		}
		// The timer is not set to fire just once, so calls before the reminder time do nothing.
		// Once it is reached, the timer is stopped, the alarm state is cleared and the alert is
		// shown.
		TimeSpan timeSpan = app.TimeForNotification - DateTime.Now;
		if (timeSpan.TotalSeconds <= 0.0)
		{
			if (_timer != null)
			{
				_timer.Stop();
				_timer.Dispose();
			}
			app.TimeForNotification = DateTime.MinValue;
			app.NotificationSetAt = DateTime.MinValue;
			Dispatcher.Dispatch(() => AlertTimerVisibility(false));
			ShowMessage();
		}
	}

	protected void ShowMessage()
	{

		if (app != null)
		{
			Dispatcher.Dispatch(async delegate
			{
				// The text uses the route and minutes stored when the alarm was set, not the live
				// countdown.
				await DisplayAlert("Arrival Reminder", "The " + app.AlertRoute + " will arrive in " + app.AlertRouteTime + " minute(s)", "Dismiss");
			});
		}
	}

	public DateTime CalculateReminderTime(DateTime arrivalTime, int secondsBeforeArrival)
	{
		return arrivalTime.AddSeconds(-secondsBeforeArrival);
	}

	public double CalculateSecondsUntilReminder()
	{
		DateTime now = DateTime.Now;
		// The result is negative once the reminder time has passed, and very large and negative
		// when TimeForNotification holds MinValue.
		return (app.TimeForNotification - now).TotalSeconds;
	}

	private void AlarmTimerText_Clicked(object sender, EventArgs e)
	{
		AlertTimerCancelQuestion();
	}

	private async void AlertTimerCancelQuestion()
	{
		if (app != null)
		{
			double secondsUntilReminder = CalculateSecondsUntilReminder();
			// The prompt appears only while a reminder is still pending. Confirming stops the
			// timer, clears the alarm state, hides the banner and broadcasts the cancellation.
			if (secondsUntilReminder > 0.0 && await DisplayAlert("Cancel arrival reminder?", "This will cancel the arrival reminder for " + app.AlertRoute + "\n\nAre you sure?", "Yes", "No"))
			{
				if (_timer != null)
				{
					_timer.Stop();
					_timer.Dispose();
				}
				app.TimeForNotification = DateTime.MinValue;
				app.NotificationSetAt = DateTime.MinValue;
				AlertTimerVisibility(false);
				WeakReferenceMessenger.Default.Send(new ArrivalNotificationCancelledMessage("cancelled"));
			}
		}
	}

	private void AlertTimerVisibility(bool visible)
	{
		if (arrivalGrid == null)
		{
			return;
		}
		if (visible)
		{
			// A red arrival grid marks a pending alarm, and white marks none.
			arrivalGrid.BackgroundColor = Color.FromArgb("#ff0000");
			return;
		}
		
			arrivalGrid.BackgroundColor = Color.FromArgb("#ffffff");
	}

	private List<string> BuildPopupOptions()
	{
		List<string> cancelOptions = new List<string>
		{
			"Hide this route", "Clear filters", "Show on map", CANCEL_STRING
		};
		List<string> setOptions = new List<string> { "Hide this route", "Clear filters", "Show on map", "Set arrival alarm", "1 min alarm" };
		// While an alarm is pending, the cancel option replaces both set-alarm options, so only
		// one alarm can be set at a time from this sheet.
		if(app.TimeForNotification > DateTime.Now)
		{
			return cancelOptions;
		}
		else {
			return setOptions;
		}
	}

	private async void UpdateStopCheck()
	{
		UpdateStopData update = new UpdateStopData();
		// The user is asked to confirm only when UpdateStopData reports that a download is needed;
		// the result of the download is then reported with the app's own messages.
		if(await update.DownloadNeeded())
		{
			if (await DisplayAlert("Update available", "Some stop locations have changed", "Update now", "Later"))
			{
				 if (await update.DownloadStopData())
				{
					await DisplayAlert("Finished", app.UPDATESTOP_MSG_GOOD, "Ok");
				} else
				{
					await DisplayAlert("Error", app.UPDATESTOP_MSG_BAD, "Ok");
				}

			}
		}
	}

} // closes the class
