/*
 * Drives the mail and recordings page through WindowHost. A test mail sent to an SmtpPeer that
 * offers no STARTTLS ends in one dialog and an unclear log row. A stored recording is then played
 * and deleted after a confirmation. The data folder is created before WindowHost.Run so the
 * recordings directory can still be checked after the window has closed.
 */
using System.Windows.Forms;
using AnrufPilot.Core;
using AnrufPilot.Tests.Windows;
using Xunit;

namespace AnrufPilot.Tests.Mail;

[Collection("window")]
public sealed class CommunicationsPageTests
{
    [Fact]
    public void TestMailAttemptIsLoggedAndARecordingIsPlayedAndDeleted()
    {
        // EHLO is answered with a single 250 line that lists no STARTTLS, and every other line
        // gets 221.
        using var peer = new SmtpPeer("220 mail.example.test ESMTP", l => l.StartsWith("EHLO") ? "250 mail.example.test" : "221 Bye");
        var folder = WindowHost.NewFolder();
        WindowHost.Run(w =>
        {
            // 800 caller bytes become a short WAVE, which is stored for call c1.
            var recorder = new CallRecorder(10); recorder.Add(Enumerable.Repeat((byte)0x20, 800).ToArray(), true);
            w.Repo.StoreRecording(new RecordingRecord { CallId = "c1", Caller = "0301234567", Seconds = 1 }, recorder.Finish());
            w.Open("E-Mail & Aufnahmen");
            foreach (var (label, text) in new[] { ("SMTP-Server", "127.0.0.1"), ("Benutzer", "pilot"), ("Passwort / App-Passwort", "geheim"), ("Absender", "pilot@example.test"), ("Empfänger", "buero@example.test") }) w.Type(label, text);
            w.In<NumericUpDown>("Port").Value = peer.Port;
            w.Click("Testmail senden");
            // Pumps up to 200 times until the send's result dialog appears.
            for (int i = 0; i < 200 && w.Dialogs.Count == 0; i++) WindowHost.Pump();
            Assert.StartsWith("FL AnrufPilot: E-Mail-Versand nicht bestätigt", Assert.Single(w.Dialogs));
            Assert.Equal("Unklar", w.Grid(0).Rows[0].Cells["State"].Value);   // the page shows the unclear attempt
            // The typed fields were saved into the mail settings.
            Assert.Equal(("127.0.0.1", "pilot@example.test"), (w.Repo.Settings.Mail.Host, w.Repo.Settings.Mail.From));

            w.Select(w.Grid(1), 0);
            w.Click("Abspielen");   // no sound card here: must not fail
            w.OnDialog = f => { f.DialogResult = DialogResult.Yes; return true; };
            w.Click("Gewählte Aufnahme löschen");
            Assert.Empty(w.Repo.GetRecordings());
            Assert.Equal(0, w.Grid(1).Rows.Count);
            // The first dialog is the mail failure and the second the delete confirmation, so
            // playing added none.
            Assert.Equal("Aufnahme: Diese Aufnahme endgültig löschen?", w.Dialogs.Skip(1).Single());   // playing showed none
            Assert.Empty(w.Errors);
        }, folder);
        // Deleting also removed the file from the recordings folder.
        Assert.Empty(Directory.GetFiles(Path.Combine(folder, "Aufnahmen")));
        Directory.Delete(folder, true);
    }
}
