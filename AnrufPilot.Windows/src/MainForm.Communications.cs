/*
 * Binds the mail and recording groups to edit.Mail and edit.Recording, while the mail log and the
 * recordings grid read repo directly. The Number inputs bound the port to 1–65535, retention to
 * 1–30 days and maximum length to 10–600 seconds. Text setters trim their input, except the
 * password. Every action that changes stored data ends with Navigate(page), so the grids are
 * rebuilt from repo.
 */
using System.Media;
using AnrufPilot.Core;

namespace AnrufPilot.Windows;

/// <summary>
/// The "E-Mail & Aufnahmen" page: SMTP settings with the STARTTLS check and a test mail, the mail log, the
/// recording settings and the stored recordings (play, save as WAV, delete).
/// </summary>
internal sealed partial class MainForm
{
    private void CommunicationsPage()
    {
        Title("E-Mail & Aufnahmen", "Gesprächszusammenfassungen per E-Mail und optionale Audioaufnahmen nach Zustimmung des Anrufers. Zugangsdaten und Aufnahmen werden verschlüsselt gespeichert.");
        var mail = Group("E-Mail · SMTP mit STARTTLS");
        mail.Controls.Add(Field("SMTP-Server", edit.Mail.Host, v => edit.Mail.Host = v.Trim()));
        mail.Controls.Add(Number("Port", edit.Mail.Port, 1, 65535, v => edit.Mail.Port = (int)v));
        mail.Controls.Add(Field("Benutzer", edit.Mail.User, v => edit.Mail.User = v.Trim()));
        // Not trimmed, unlike the other mail fields, so leading or trailing spaces in the password
        // stay part of it.
        mail.Controls.Add(Field("Passwort / App-Passwort", edit.Mail.Password, v => edit.Mail.Password = v, secret: true));
        mail.Controls.Add(Field("Absender", edit.Mail.From, v => edit.Mail.From = v.Trim()));
        mail.Controls.Add(Field("Empfänger", edit.Mail.To, v => edit.Mail.To = v.Trim()));
        // The probe result goes both to the status bar and to a message box. The test-mail handler
        // sets the status only on success; a failure propagates after the finally block has
        // redrawn the page.
        mail.Controls.Add(Actions(
            AsyncButton("STARTTLS prüfen", async () => { status.Text = await MailService.ProbeAsync(edit.Mail, shutdown.Token); MessageBox.Show(this, status.Text, "SMTP"); }, true),
            AsyncButton("Testmail senden", async () =>
            {
                // Runs before the send, so it happens even when the test mail then fails.
                Save();
                // The page is rebuilt either way, so the log shows the attempt also when it stays unclear.
                try { await new MailService(repo).SendAsync(edit.Mail, "FL AnrufPilot · Testmail", "Diese Testmail wurde vom FL AnrufPilot gesendet. Der SMTP-Zugang ist eingerichtet.", null, shutdown.Token); status.Text = "Testmail vom Server angenommen."; }
                finally { Navigate(page); }
            })));
        mail.Controls.Add(new Label { Text = "Port 587 mit STARTTLS verwenden. Die Prüfung sendet keine Zugangsdaten; erst die Testmail meldet sich mit Benutzer und Passwort an.", AutoSize = true, MaximumSize = new Size(850, 0), ForeColor = muted });
        var log = Grid(repo.GetMailLog(100), ("Created", "Zeit"), ("To", "Empfänger"), ("Subject", "Betreff"), ("State", "Status"), ("Detail", "Details"));
        log.ReadOnly = true; log.Height = 200; Add(log);

        var recording = Group("Aufnahmen");
        // Writes the same edit.Recording.Enabled flag as the recording checkbox on the Fragen &
        // Befehle page.
        recording.Controls.Add(Check("Audioaufnahme erlauben (nur mit Zustimmung per Taste 1)", edit.Recording.Enabled, v => edit.Recording.Enabled = v));
        recording.Controls.Add(Number("Aufbewahrung (Tage)", edit.Recording.RetentionDays, 1, 30, v => edit.Recording.RetentionDays = (int)v));
        recording.Controls.Add(Number("Höchstdauer (Sekunden)", edit.Recording.MaxSeconds, 10, 600, v => edit.Recording.MaxSeconds = (int)v));
        recording.Controls.Add(Field("Zweck (wird angesagt)", edit.Recording.Purpose, v => edit.Recording.Purpose = v.Trim()));
        var recordings = Grid(repo.GetRecordings(), ("Created", "Zeit"), ("Caller", "Anrufer"), ("Seconds", "Sekunden"), ("Status", "Status"), ("ConsentAt", "Zustimmung"));
        recordings.ReadOnly = true; recordings.Height = 220; Add(recordings);
        // Playing stops and disposes any previous player first and keeps the new one in the player
        // field, where StopPreview can reach it. The whole recording from repo.ReadRecording is
        // wrapped in a MemoryStream, and SoundPlayer.Play returns while the sound plays.
        Add(Actions(
            Button("Abspielen", () => { if (recordings.CurrentRow?.DataBoundItem is RecordingRecord r) { player?.Stop(); player?.Dispose(); player = new SoundPlayer(new MemoryStream(repo.ReadRecording(r.Id))); player.Play(); } }, true),
            Button("Wiedergabe stoppen", StopPreview),
            Button("Als WAV speichern", () =>
            {
                if (recordings.CurrentRow?.DataBoundItem is not RecordingRecord r) return;
                using var dialog = new SaveFileDialog { Filter = "WAV-Audio|*.wav", FileName = "Aufnahme-" + r.Created.ToLocalTime().ToString("yyyyMMdd-HHmm") + ".wav" };
                if (dialog.ShowDialog(this) == DialogResult.OK) File.WriteAllBytes(dialog.FileName, repo.ReadRecording(r.Id));
            }),
            Button("Gewählte Aufnahme löschen", () =>
            {
                // The || short-circuits: without a selected recording it returns before asking,
                // and anything but Yes also returns.
                if (recordings.CurrentRow?.DataBoundItem is not RecordingRecord r || MessageBox.Show(this, "Diese Aufnahme endgültig löschen?", "Aufnahme", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                repo.DeleteRecording(r.Id); Navigate(page);
            }),
            Button("Aktualisieren", () => Navigate(page))));
        Note("Aufnahmen entstehen nur bei aktivierter Funktion und nach Zustimmung des Anrufers mit Taste 1; sie werden nach der Aufbewahrungsfrist automatisch gelöscht. Der Text der Zustimmungsansage nennt Zweck, Höchstdauer und Frist.");
    }
}
