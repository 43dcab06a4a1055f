// Stand-in for the phone: starts the app from MauiProgram and plays the phone's part. Touch
// commands come one a line from standard input; after each the screen is printed.
//   dotnet run --project stubs/Phone -- [--data FOLDER] [--ios] [--at LAT,LON]
using System.Globalization;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using StandIn;

string? Option(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();

var data = Option("--data") ?? Path.Combine(Environment.CurrentDirectory, ".phone");
var phone = new PhoneHost(data, args.Contains("--ios") ? DevicePlatform.iOS : DevicePlatform.Android);
if (Option("--at") is string at)
{
    var latLon = at.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
    phone.Position = new Location(latLon[0], latLon[1]);
}
var screen = new Screen(phone);

phone.Run(whereDaBus.MauiProgram.CreateMauiApp, async () =>
{
    Console.WriteLine(Screen.Help);
    while (true)
    {
        await Settle();
        Console.Write(screen.Text());
        var line = await Task.Run(Console.ReadLine);
        if (line is null) break;
        if (line.Trim() == "") continue;
        Console.WriteLine($"> {line}");
        try
        {
            if (!await screen.Do(line)) break;
        }
        catch (Exception e)
        {
            Console.WriteLine($"[phone] cannot do that: {e.Message}");
        }
    }
});

// Lets the app work for a moment, or until it shows an alert.
async Task Settle()
{
    for (var i = 0; i < 30 && phone.Pending.Count == 0; i++) await Task.Delay(50);
}
