/*
 * Exposes settings held on the running App object as bindable properties and offers three
 * commands: checking for new stop data, backing up the saved stops to a JSON file under the app
 * data directory, and restoring them. Getters read App directly and fall back to fixed defaults
 * when Application.Current is not an App. CheckNowAsync relies on UpdateStopData to decide on and
 * perform the download, then announces StopJsonVersion. Backup and restore share the folder and
 * file names set in the constructor, and a restore hands each recovered stop to
 * WeakReferenceMessenger as an AddStopMessage. User messages go through alerts on
 * Application.Current.MainPage.
 */
using System.ComponentModel;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;
using whereDaBus.Models;
using CommunityToolkit.Mvvm.Messaging;
using whereDaBus.Services;
using Newtonsoft.Json.Linq;

namespace whereDaBus.ViewModels
{
    public class UserSettingsViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Cached once in the constructor; it is null when Application.Current is not an App, and
        /// every getter checks for that before reading.
        /// </summary>
        App? app;
        /// <summary>
        /// BackupAsync and RestoreAsync both join these names under FileSystem.AppDataDirectory, so
        /// the two always use the same path.
        /// </summary>
        private string _backupStopFile;
        private string _backupFolderName;

        /// <summary>
        /// The change check compares against this field, which starts at 0, and not against App, so
        /// the first non-zero assignment is written through even when App already holds that value;
        /// the next two int properties follow the same pattern.
        /// </summary>
        private int _alarmIntervalValue;
        public int AlarmIntervalValue
        {
            // The value comes from App, and 5 is shown only when there is no App.
            get => app != null ? app.AlarmIntervalValue : 5;
            set
            {
                if (_alarmIntervalValue != value)
                {
                    _alarmIntervalValue = value;
                    // App is updated before the notification, so a listener that reads the getter
                    // sees the new value.
                    app.AlarmIntervalValue = _alarmIntervalValue;
                    OnPropertyChanged();
                }
            }
        }
        
        private int _arrivalTimeframeValue;
        public int ArrivalTimeframeValue
        {
            get => app != null ? app.ArrivalTimeframeValue : 30;
            set
            {
                if (_arrivalTimeframeValue != value)
                {
                    _arrivalTimeframeValue = value;
                    // Here the notification is raised before App is written, so a listener that
                    // reads the getter during the event still gets the old App value.
                    OnPropertyChanged();
                    app.ArrivalTimeframeValue = _arrivalTimeframeValue;
                }
            }
        }

        private int _stopDiameter;
        public int StopDiameter
        {
            // The default of 500 applies only without an App; this setter uses the same
            // notify-then-write order as ArrivalTimeframeValue.
            get => app != null ? app.StopDiameter : 500;
            set
            {
                if (_stopDiameter != value)
                {
                    _stopDiameter = value;
                    OnPropertyChanged();
                    app.StopDiameter = _stopDiameter;
                }
            }
        }


        /// <summary>
        /// The boolean settings keep no local copy: the change check reads App itself, and without
        /// an App the setter does nothing while the getter reports false.
        /// </summary>
        public bool AutoRefreshEnabled
        {
            get => app != null ? app.AutoRefreshEnabled : false;
            set
            {
                if ((app != null) && (app.AutoRefreshEnabled != value))
                {
                    app.AutoRefreshEnabled = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool StyleChoiceEnabled
        {
            get => app != null ? app.StyleChoiceEnabled : false;
            set
            {
                if ((app != null) && (app.StyleChoiceEnabled != value))
                {
                    app.StyleChoiceEnabled = value;
                    OnPropertyChanged();
                }
            }
        }

        public bool PrivacyEnabled
        {
            get => app != null ? app.PrivacyEnabled : false;
            set
            {
                // Once app is known to be non-null, this.PrivacyEnabled equals app.PrivacyEnabled,
                // so this check matches the one used by the other flags.
                if ((app != null) && (this.PrivacyEnabled != value))
                {
                    app.PrivacyEnabled = value;
                    OnPropertyChanged();
                }
            }

        }

        public bool SpotterEnabled
        {
            get => app != null ? app.SpotterEnabled : false;
            set
            {
                if ((app != null) && (this.SpotterEnabled != value))
                {
                    app.SpotterEnabled = value;
                    OnPropertyChanged();
                }
            }

        }

        string _version = string.Empty;
        public UserSettingsViewModel()
        {

            // The as-cast yields null instead of throwing when the current application is of
            // another type.
            this.app = (Application.Current as App);

            _backupStopFile = "whereDaBusStopBackup.json";
            _backupFolderName = "whereDaBusStops";

            if (this.app != null)
            {
                this._version = this.app.AppVer;
            }
            // An empty AppVer, or no App at all, gives "Version: unknown"; otherwise the text is
            // "Version: " followed by AppVer.
            string versionText = _version.Equals(string.Empty) ? "Version: unknown" : "Version: " + _version;
            this.Version = versionText;
            CheckNowCommand = new AsyncRelayCommand(CheckNowAsync);
            BackupCommand = new AsyncRelayCommand(BackupAsync);
            RestoreCommand = new AsyncRelayCommand(RestoreAsync);
        }

        /// <summary>
        /// Set only in the constructor and raises no change notification, so the label keeps the
        /// text computed when the view model was created.
        /// </summary>
        public String Version { get; set; }

        /// <summary>
        /// Computed from App on each read; because it has no setter, CheckNowAsync raises its
        /// notification by hand after a successful download.
        /// </summary>
        public string StopJsonVersion => app != null ? app.StopJsonVersion : string.Empty;

        public ICommand CheckNowCommand { get; }
        public ICommand BackupCommand { get; }
        public ICommand RestoreCommand { get; }

        /// <summary>
        /// The need check runs even without an App, but in that case the user only sees "No update
        /// is required"; answering "Later" ends quietly with no further alert.
        /// </summary>
        private async Task CheckNowAsync()
        {
            UpdateStopData download = new();
            bool downloadNeeded = await download.DownloadNeeded();

            if ((this.app != null) && downloadNeeded)
            {
                // Comparing the result to true lets only the "Update now" choice proceed.
                if (await Application.Current.MainPage?.DisplayAlert("Update available", "Some stop locations have changed", "Update now", "Later") == true)
                {
                    if (await download.DownloadStopData() == true)
                    {
                        OnPropertyChanged(nameof(StopJsonVersion));
                        await Application.Current.MainPage?.DisplayAlert("Finished", app.UPDATESTOP_MSG_GOOD, "Ok");
                    }
                    else
                        await Application.Current.MainPage?.DisplayAlert("Error", app.UPDATESTOP_MSG_BAD, "Ok");
                }
            }
            else
                await Application.Current.MainPage?.DisplayAlert("Finished", "No update is required", "Ok");
        }

        private async Task BackupAsync()
        {
            try
            {
                
                string filePath = Path.Combine(FileSystem.AppDataDirectory, _backupFolderName);
                if (!Directory.Exists(filePath))
                {
                    Directory.CreateDirectory(filePath);
                }
                string backupFile=Path.Combine(filePath, _backupStopFile);

                // Only a list that holds stops is written, so an empty list never replaces a backup.
                if (JsonConvert.DeserializeObject<MyStopsRoot>(app?.MySavedStopsAsString ?? string.Empty)?.Stops?.Count > 0)
                {
                    // The file receives the stored string exactly as it is, not a reserialized
                    // copy of the parsed object, and it replaces any earlier backup.
                    File.WriteAllText(backupFile, app!.MySavedStopsAsString);
                    await Application.Current.MainPage?.DisplayAlert("Information", "Backup created", "Ok");
                }
                else
                {
                    await Application.Current.MainPage?.DisplayAlert("Information", "You have no saved stops so I cannot create a backup file", "Ok");
                }

            }
            catch (Exception exc)
            {
                // Failures from creating the folder, parsing the stored JSON or writing the file
                // all end here, and their message is shown.
                await Application.Current.MainPage?.DisplayAlert("Error", "An error occurred: " + exc.Message, "Ok");
            }

            return;
        }

        /// <summary>
        /// Checks the folder, then the file together with App, then the parsed contents, each with
        /// its own alert, before anything is changed.
        /// </summary>
        private async Task RestoreAsync()
        {
            try
            {
                string backupFolder = Path.Combine(FileSystem.AppDataDirectory, _backupFolderName);

                if (Directory.Exists(backupFolder))
                {
                    string backupFile = Path.Combine(backupFolder, _backupStopFile);

                    if (File.Exists(backupFile) && app != null)
                    {
                        string backupStops = File.ReadAllText(backupFile);

                        var stopsRoot = JsonConvert.DeserializeObject<MyStopsRoot>(backupStops);

                        // The stored string is replaced only once the backup has parsed into a
                        // list of stops; an empty or malformed backup leaves the saved stops as
                        // they are.
                        if (stopsRoot?.Stops?.Count > 0)
                        {
                            // The backup replaces the whole stored string instead of merging, so
                            // saved stops that are missing from the backup are dropped from it; a
                            // backup holding three stops then sends three messages.
                            app.MySavedStopsAsString = backupStops;
                            foreach (Stop stop in stopsRoot.Stops)
                            {
                                // Send a message for each stop
                                WeakReferenceMessenger.Default.Send(new AddStopMessage(stop));
                            }
                            await Application.Current.MainPage?.DisplayAlert("Information", "Your saved stops have been restored", "Ok");
                        }
                        else
                        {
                            await Application.Current.MainPage?.DisplayAlert("Error", "The backup file holds no saved stops, so nothing was restored.", "Ok");
                        }
                    }
                    else
                    {
                        await Application.Current.MainPage?.DisplayAlert("Error", "There was no backup file found.\n\nYou will need to create a backup before trying to restore.", "Ok");
                    }

                }
                else
                {
                    await Application.Current.MainPage?.DisplayAlert("Error", "Backup directory does not exist. Please create a backup before trying to restore.", "Ok");
                }

            }
            catch (Exception exc)
            {
                // Read and parse failures land here; if the stored string was already replaced
                // before a later step failed, it stays replaced.
                await Application.Current.MainPage?.DisplayAlert("Error", "An error occurred: " + exc.Message, "Ok");
            }
            return;
        }


        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
