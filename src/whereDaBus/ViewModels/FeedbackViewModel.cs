/*
 * Backs a feedback form: the user picks a category and types a message, and a command hands both
 * to the device's mail client as a mailto link. The property setters raise change notifications
 * only when the value actually differs. SendFeedback rejects a blank message, then builds the
 * subject and body, opens the link, clears the message and navigates to the StopArrivals route.
 * Failures in those steps are reported in an alert.
 */
using CommunityToolkit.Mvvm.Input;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace whereDaBus.ViewModels
{
    public class FeedbackViewModel : INotifyPropertyChanged
    {
        private string _category;
        public string CategoryPicker
        {
            get => _category;
            set
            {
                if (_category != value)
                {
                    _category = value;
                    OnPropertyChanged(nameof(CategoryPicker));
                }
            }
        }

        private string? _messageBody;
        public string MessageBody
        {
            get => _messageBody;
            set
            {
                if (_messageBody != value)
                {
                    _messageBody = value;
                    OnPropertyChanged(nameof(MessageBody));
                }
            }
        }

        public ICommand SendFeedbackCommand { get; }

        public List<string> Categories { get; set; }

        public FeedbackViewModel()
        {
            // RelayCommand calls the async void method and does not wait for it, so SendFeedback
            // has to catch its own exceptions after the empty check.
            SendFeedbackCommand = new RelayCommand(SendFeedback);
            // These are the options for the picker, but nothing checks that CategoryPicker holds
            // one of them.
            Categories = new List<string>()
            {
                "General","Feature Request","Bug Report","Other"
            };
        }

        private async void SendFeedback()
        {
            // Null, empty or whitespace-only text such as "   " stops here with an alert and
            // leaves the message as it was.
            if (string.IsNullOrWhiteSpace(MessageBody))
            {
                await Shell.Current.DisplayAlert("Error", "Please enter your feedback.", "OK");
                return;
            }
                

            try
            {
                // Send feedback by email
                var recipient = "feedback@company.example";
                var subject = "Feedback for whereDaBus";
                // With category "Bug Report" and message "Map froze", this gives "Category
                // selected:Bug Report", a line break, then "Map froze"; a null category adds
                // nothing after the colon.
                var body = $"Category selected:" + this.CategoryPicker + "\n" + this.MessageBody;

                System.Console.WriteLine("SAM:" + body);

                // Open email client
                await Microsoft.Maui.ApplicationModel.Launcher.OpenAsync(
                    new Uri($"mailto:{recipient}?subject={Uri.EscapeDataString(subject)}&body={Uri.EscapeDataString(body)}"));

                // Clear the feedback text after submission
                MessageBody = "";

                // Navigate back to the stop arrivals page
                await Shell.Current.GoToAsync("//StopArrivals");
            }
            catch (Exception ex)
            {
                await Shell.Current.DisplayAlert("Error", "Error sending feedback: " + ex.Message, "OK");
            }
        }

        /// <summary>
        /// The setters here pass nameof explicitly, so the CallerMemberName default applies only to
        /// calls made without an argument.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
