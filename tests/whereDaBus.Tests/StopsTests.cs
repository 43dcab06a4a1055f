/*
 * Exercises saved stops from end to end: each run starts from preferences built by OnPhone.Saved
 * and drives the screens by text commands. It then checks both what is shown and the App state
 * behind it, namely AmStop, PmStop and the serialized stop list. Lists render as numbered rows
 * ended by a line starting with two dashes, so a Shows check that includes that marker also fixes
 * the row count.
 */
namespace whereDaBus.Tests;

/// <summary>
/// My Stops, Edit Stop, Search, and the backup of saved stops.
/// </summary>
public class StopsTests
{
    /// <summary>
    /// Three stops, each given as number, name and stored position; tests that use it expect 11570
    /// on the third row before any change.
    /// </summary>
    static readonly (string, object) ThreeSaved = OnPhone.Saved(("12150", "G2 Grenfell St", 2), ("13339", "F2 Grenfell St", 1), ("11570", "V2 King William St", 0));

    [Fact]
    public void My_Stops_lists_by_position_with_marks_saves_viewed_stops_opens_deletes_and_reorders_by_drag()
    {
        OnPhone.Run(async (phone, screen) =>
        {
            await screen.Do("tab My Stops");
            // 13339 carries the (am) mark because the amStop preference names it; the list has
            // just two rows.
            await screen.Shows("1. 13339 | (am) | F2 Grenfell St\n2. 11570 | V2 King William St\n-- ");
            await screen.Do("tab Search");
            await screen.Do("type 12150");
            await screen.Do("row 1");
            await screen.Shows("G2 Grenfell St\n12150");
            await screen.Do("tab My Stops");
            // Opening 12150 from Search saves it, and it is added as the third row.
            await screen.Shows("3. 12150 | G2 Grenfell St\n-- ");
            await screen.Do("row 1");
            await screen.Shows("F2 Grenfell St\n13339");
            await screen.Do("tab My Stops");
            await screen.Do("drag 2 1");   // 11570 is stored first but shown second
            await screen.Shows("1. 11570 | V2 King William St\n2. 13339 | (am) | F2 Grenfell St\n3. 12150 | G2 Grenfell St\n-- ");
            await screen.Do("delete 2");
            // Deleting asks first; Yes removes the row and renumbers the rows left.
            await phone.Answer("This will delete F2 Grenfell St", "Yes");
            await screen.Shows("1. 11570 | V2 King William St\n2. 12150 | G2 Grenfell St\n-- ");
            // Deleting the stop that held the AM mark also clears AmStop to an empty string.
            Assert.Equal("", ((App)phone.App).AmStop);
            await screen.Do("drag 2 1");
            await screen.Shows("1. 12150 | G2 Grenfell St\n2. 11570 | V2 King William St\n-- ");
            // The stored JSON for 12150 must reflect the drag: Position 1, its coordinates, and
            // blank alias and AM/PM fields.
            Assert.Contains("\"StopNumber\":\"12150\",\"StopName\":\"G2 Grenfell St\",\"Lat\":\"-34.923306\",\"Lon\":\"138.606944\",\"CustomName\":\"\",\"AmPmBlank\":\"\",\"Position\":1",
                ((App)phone.App).MySavedStopsAsString);
        }, prefs: [OnPhone.Saved(("11570", "V2 King William St", 0), ("13339", "F2 Grenfell St", 1)), ("amStop", "13339")]);
    }

    [Fact]
    public void Edit_Stop_saves_position_alias_and_PM_and_reorders_the_list()
    {
        OnPhone.Run(async (phone, screen) =>
        {
            await screen.Do("tab My Stops");
            await screen.Shows("3. 11570");
            await screen.Do("edit 3");
            await screen.Shows("== Edit Stop 11570 ==");
            // Sets position 1, the alias Office and the PM mark in the editor before saving.
            await screen.Do("pick 1");
            await screen.Do("type Office");
            await screen.Do("pick PM");
            await screen.Do("tap Save");
            // Saving moves 11570 to the top, shows its alias in place of the name and marks it
            // (pm); the other two shift down.
            await screen.Shows("1. 11570 | (pm) | Office\n2. 13339 | F2 Grenfell St\n3. 12150 | G2 Grenfell St\n");
            Assert.Equal("11570", ((App)phone.App).PmStop);
        }, prefs: [ThreeSaved]);
    }

    [Fact]
    public void Search_filters_by_name_or_number_and_a_tapped_result_shows_its_arrivals()
    {
        OnPhone.Run(async (phone, screen) =>
        {
            await screen.Shows("Mitcham Square");
            await screen.Do("tab Search");
            await screen.Do("type Grenfell");
            // A name match lists every Grenfell stop; typing 1215 narrows the list to the two
            // stops whose numbers contain it.
            Assert.Contains("1. F2 Grenfell St | 13339\n2. G2 Grenfell St | 12150\n3. H2 Grenfell St | 12151\n-- ", screen.Text());
            await screen.Do("type 1215");
            Assert.Contains("1. G2 Grenfell St | 12150\n2. H2 Grenfell St | 12151\n-- ", screen.Text());
            CommunityToolkit.Mvvm.Messaging.WeakReferenceMessenger.Default.Reset();   // no My Stops page, nor one left over, takes the request
            await screen.Do("row 1");
            await screen.Shows("G2 Grenfell St\n12150\n");
        });
    }

    [Fact]
    public void Backup_and_restore_bring_back_the_saved_stops()
    {
        OnPhone.Run(async (phone, screen) =>
        {
            await screen.Shows("G2 Grenfell St\n12150\n");   // its arrivals, which save it again, have loaded
            await screen.Do("tab Settings");
            // The backup is taken while all three stops are saved.
            await screen.Do("tap Backup");
            await phone.Answer("Backup created", "Ok");
            await screen.Do("tab My Stops");
            await screen.Do("delete 2");
            await phone.Answer("This will delete G2 Grenfell St", "Yes");
            // Until waits for the deletion to reach the stored string, so Restore does not run
            // before it lands.
            await PhoneHost.Until(() => !((App)phone.App).MySavedStopsAsString.Contains("12150"));
            await screen.Do("tab Settings");
            await screen.Do("tap Restore");
            await phone.Answer("Your saved stops have been restored", "Ok");
            await screen.Do("tab My Stops");
            // Restore brings 11570 back to the third row, so all three stops are present again.
            await screen.Shows("3. 11570 | V2 King William St");

            // An empty backup file makes Restore report no saved stops and leave the current list
            // as it was, which the last assertion checks.
            File.WriteAllText(Path.Combine(phone.DataDir, "whereDaBusStops", "whereDaBusStopBackup.json"), "");
            await screen.Do("tab Settings");
            await screen.Do("tap Restore");
            await phone.Answer("The backup file holds no saved stops", "Ok");
            Assert.Contains("12150", ((App)phone.App).MySavedStopsAsString);
        }, prefs: [ThreeSaved]);
    }

    [Fact]
    public void Backup_without_saved_stops_and_restore_without_a_backup_folder_or_file_say_so()
    {
        OnPhone.Run(async (phone, screen) =>
        {
            await phone.Answer("No information was received", "OK");   // no arrivals, so no stop saved
            await screen.Do("tab Settings");
            await screen.Do("tap Restore");
            await phone.Answer("Backup directory does not exist", "Ok");
            await screen.Do("tap Backup");
            await phone.Answer("You have no saved stops so I cannot create a backup file", "Ok");
            // Restore now reports a missing file rather than a missing folder, so the refused
            // backup is expected to leave the backup folder in place.
            await screen.Do("tap Restore");
            await phone.Answer("There was no backup file found", "Ok");
        }, server: "http://127.0.0.1:9/");
    }
}
