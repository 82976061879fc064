/*
 * Builds two pages of the main form. The assistant page binds checkboxes, fields and editable
 * grids to edit.Assistant, plus edit.Recording and edit.Mpc. Its buttons change those lists and
 * then call Navigate with the page's own title, so the page is rebuilt and the grids show the new
 * data. The contacts page works on repo instead: its grids are read-only snapshots, and changes go
 * through a small dialog or repo.UpdateData. Phonebook changes are then pushed to
 * integratedCtiServer clients when such a server exists.
 */
using System.ComponentModel;
using System.Text.Json;
using AnrufPilot.Core;
using Microsoft.Win32;
namespace AnrufPilot.Windows;

internal sealed partial class MainForm : Form
{
        /// <summary>
        /// Every control here writes into edit, not into repo; each button that changes a list ends
        /// with Navigate so the page is rebuilt from the changed lists.
        /// </summary>
        private void AssistantAutomationPage() {
        Title("Fragen & Befehle", "Hier legen Sie fest, was der KI-Assistent im Gespräch erfragen und welche Aktionen er ausführen darf. Es gibt keine feste Obergrenze für Fragen oder Befehle.");
        Control assistant = Group("KI-Gesprächssteuerung");
        assistant.Controls.Add(Check("KI-Assistent aktiv", edit.Assistant.Enabled, v => edit.Assistant.Enabled = v));
        assistant.Controls.Add(new Label { AutoSize = true, ForeColor = muted, MaximumSize = new Size(900,0), Text = "Diese Option schaltet nur die Gesprächs-KI frei. Sie leitet KEINE CTI/TAPI-Leitung automatisch um. Ob eine bestimmte Anlagenleitung nur signalisiert, zur KI geht oder zu einem Telefon/Fahrzeug umgeleitet wird, wird pro Leitung unter CTI-Zentrale → Verhalten & Zeiten festgelegt." });
        assistant.Controls.Add(Check("Bekannte Namen anhand der Rufnummer merken", edit.Assistant.LearnCallerNames, v => edit.Assistant.LearnCallerNames = v));
        assistant.Controls.Add(Check("Bekannte Anrufer mit gespeichertem Namen begrüßen", edit.Assistant.GreetKnownCallerByName, v => edit.Assistant.GreetKnownCallerByName = v));
        // Writes edit.Assistant.AutoEmailSummary, the same flag as the checkbox in the group after
        // the KI conversation, so both boxes always edit one setting.
        assistant.Controls.Add(Check("Nach abgeschlossenem KI-Gespräch automatisch Zusammenfassung per E-Mail senden", edit.Assistant.AutoEmailSummary, v => edit.Assistant.AutoEmailSummary = v));
        assistant.Controls.Add(Field("Betreff der E-Mail", edit.Assistant.EmailSubject, v => edit.Assistant.EmailSubject = v));
        assistant.Controls.Add(new Label { AutoSize = true, ForeColor = muted, Text = "{name} wird durch den erkannten bzw. genannten Namen ersetzt. Für automatischen Versand müssen SMTP-Absender und Empfänger unter E-Mail & Aufnahmen vollständig eingerichtet sein.", MaximumSize=new Size(850,0) });

        var qp = Group("Fragen · Reihenfolge und Pflichtfelder");
        qp.Controls.Add(new Label { AutoSize = true, ForeColor = muted, MaximumSize=new Size(900,0), Text = "Mode: Alle, Allgemein oder Taxi. Key ist der interne Feldname und muss eindeutig sein. Die KI formuliert natürlich, speichert die Antwort aber unter diesem Feld. Pflichtfelder werden vor einem normalen Gesprächsende möglichst nachgefragt." });
        // The first string of each pair is the AssistantQuestion property shown and the second is
        // its column header; the grid edits the Questions list in place.
        var qGrid=Grid<AssistantQuestion>(edit.Assistant.Questions,("Enabled","An"),("Order","Nr."),("Mode","Modus"),("Label","Bezeichnung"),("Key","Feld"),("Question","Frage"),("Required","Pflicht"),("Kind","Typ"),("Hint","Hinweis"));
        qGrid.Height=330; qp.Controls.Add(qGrid);
        // Neue Frage sets Order to the highest existing Order plus 10, which is 10 for an empty
        // list. It takes the first unused key feld_n, trying Count+1 candidates starting at n =
        // Count+1. With keys name, phone and feld_4 it tries feld_4, then picks feld_5. Count keys
        // can block at most Count candidates, so First always finds one. Sorting calls CommitGrids
        // first so that Order values still being typed count, then replaces the list with a new
        // ordered one.
        qp.Controls.Add(Actions(
            Button("Neue Frage", () => { edit.Assistant.Questions.Add(new AssistantQuestion { Order = edit.Assistant.Questions.Select(x=>x.Order).DefaultIfEmpty(0).Max()+10, Key = Enumerable.Range(edit.Assistant.Questions.Count+1, edit.Assistant.Questions.Count+1).Select(n => "feld_" + n).First(k => edit.Assistant.Questions.All(x => x.Key != k)) }); Navigate("Fragen & Befehle"); }, primary:true),
            Button("Gewählte löschen", () => { if (qGrid.CurrentRow?.DataBoundItem is AssistantQuestion q) { edit.Assistant.Questions.Remove(q); Navigate("Fragen & Befehle"); } }),
            Button("Nach Reihenfolge sortieren", () => { CommitGrids(); edit.Assistant.Questions = edit.Assistant.Questions.OrderBy(x=>x.Order).ToList(); Navigate("Fragen & Befehle"); }),
            Button("Taxi-Vorlage wiederherstellen", () => { if (MessageBox.Show(this, "Aktuelle Fragen durch die Standardvorlage ersetzen?", "Fragen", MessageBoxButtons.YesNo)==DialogResult.Yes) { edit.Assistant.Questions = AssistantDefaults.Questions(); Navigate("Fragen & Befehle"); } })));

        var cmdGroup = Group("Befehle · einzeln freigeben oder sperren");
        cmdGroup.Controls.Add(new Label { AutoSize = true, ForeColor = muted, MaximumSize=new Size(900,0), Text = "Unterstützte Aktionen: Speichern, E-Mail senden, Weiterleiten, Rückruf speichern. Die KI darf ausschließlich aktivierte Befehle mit deren Kennung ausführen. Bei Weiterleiten kann unter Ziel eine Rufnummer stehen; leer bedeutet das normale Ausfall-/Zentralenziel." });
        var cmdGrid=Grid<AssistantCommand>(edit.Assistant.Commands,("Enabled","An"),("Id","Kennung"),("Name","Name"),("Trigger","Wann ausführen"),("Action","Aktion"),("Target","Ziel"),("RequiresConfirmation","Bestätigung"));
        cmdGrid.Height=270; cmdGroup.Controls.Add(cmdGrid);
        // A new command gets cmd_ plus the first six hex digits of a hyphen-free GUID, e.g.
        // cmd_3f9a1c. Deleting acts on the bound item of the current row and does nothing without
        // one. Restoring the standard commands replaces the whole list only after Yes.
        cmdGroup.Controls.Add(Actions(
            Button("Neuer Befehl", () => { edit.Assistant.Commands.Add(new AssistantCommand { Name="Neuer Befehl", Id="cmd_" + Guid.NewGuid().ToString("N")[..6] }); Navigate("Fragen & Befehle"); }, primary:true),
            Button("Gewählten löschen", () => { if (cmdGrid.CurrentRow?.DataBoundItem is AssistantCommand c) { edit.Assistant.Commands.Remove(c); Navigate("Fragen & Befehle"); } }),
            Button("Standardbefehle wiederherstellen", () => { if (MessageBox.Show(this, "Aktuelle Befehle durch die Standardbefehle ersetzen?", "Befehle", MessageBoxButtons.YesNo)==DialogResult.Yes) { edit.Assistant.Commands = AssistantDefaults.Commands(); Navigate("Fragen & Befehle"); } })));

        var dtmf = Group("Tasten im Gespräch · frei programmierbar");
        dtmf.Controls.Add(new Label { AutoSize = true, ForeColor = muted, MaximumSize = new Size(900,0), Text = "Jede Taste 0–9, * oder # kann auf einen Ablauf springen. Dadurch sind z. B. 0 und # = Hauptmenü, 1 = Fahrt/KI, 2 = Zentrale/Fahrer möglich. 'Während KI' bedeutet, dass die Taste auch ein laufendes KI-Gespräch sofort unterbrechen und zum Zielschritt wechseln darf." });
        var dGrid = Grid<DtmfShortcut>(edit.Assistant.DtmfShortcuts, ("Enabled", "An"), ("Digit", "Taste"), ("Name", "Funktion"), ("TargetNode", "Zielschritt"), ("DuringAi", "Während KI"));
        dGrid.Height = 220; dtmf.Controls.Add(dGrid);
        // A new shortcut starts as * targeting the node menu. Standard 0/#/1/2 replaces the
        // shortcut list at once, without the confirmation that the question and command templates
        // ask for.
        dtmf.Controls.Add(Actions(
            Button("Neue Taste", () => { edit.Assistant.DtmfShortcuts.Add(new DtmfShortcut { Digit="*", Name="Neue Tastenfunktion", TargetNode="menu" }); Navigate("Fragen & Befehle"); }),
            Button("Gewählte löschen", () => { if (dGrid.CurrentRow?.DataBoundItem is DtmfShortcut d) { edit.Assistant.DtmfShortcuts.Remove(d); Navigate("Fragen & Befehle"); } }),
            Button("Standard 0/#/1/2", () => { edit.Assistant.DtmfShortcuts = AssistantDefaults.DtmfShortcuts(); Navigate("Fragen & Befehle"); }, primary:true),
            Button("Abläufe bearbeiten", () => Navigate("Abläufe"))));
        var automation = Group("Nach dem KI-Gespräch · jede Aktion einzeln einstellbar");
        automation.Controls.Add(new Label { AutoSize = true, ForeColor = muted, MaximumSize = new Size(900,0), Text = "Die KI kann nur sprechen und Daten erfassen – oder danach weitere Aktionen ausführen. Diese Schalter sind unabhängig voneinander. Audioaufnahme ist optional und darf nur mit der vorgesehenen Zustimmung erfolgen. Gesprächsfelder und Zusammenfassung werden unabhängig davon als strukturierter Datensatz gespeichert." });
        // Writes the same edit.Recording.Enabled flag as the recording checkbox on the E-Mail &
        // Aufnahmen page.
        automation.Controls.Add(Check("Audioaufnahme erlauben (nur mit Zustimmung)", edit.Recording.Enabled, v => edit.Recording.Enabled = v));
        automation.Controls.Add(Check("Text-Zusammenfassung nach Gespräch automatisch per E-Mail senden", edit.Assistant.AutoEmailSummary, v => edit.Assistant.AutoEmailSummary = v));
        // DispatchRouter.Automatic reads this flag only while Mpc is enabled; with only the HTTP
        // dispatch enabled, Dispatch.AutomaticBooking decides instead, and this page does not set
        // it.
        automation.Controls.Add(Check("MPC/TARIS-Auftrag nach Datenvorlesen + Bestätigung automatisch anlegen", edit.Mpc.AutomaticBooking, v => edit.Mpc.AutomaticBooking = v));
        automation.Controls.Add(new Label { AutoSize = true, ForeColor = muted, MaximumSize = new Size(900,0), Text = "MPC wird nur verwendet, wenn das MPC-Modul zusätzlich unter Einrichtung aktiviert und vollständig angemeldet ist. Für E-Mail müssen SMTP-Absender und Empfänger eingerichtet sein. Ohne diese Freigaben bleibt der Gesprächsdatensatz lokal gespeichert." });
        automation.Controls.Add(Actions(
            Button("E-Mail & Aufnahme einrichten", () => Navigate("E-Mail & Aufnahmen")),
            Button("MPC / Dispatch einrichten", () => Navigate("Einrichtung")),
            Button("Gesprächsdaten ansehen / exportieren", () => Navigate("Kontakte & Gespräche"))));
        var ready = Group("Vor dem ersten echten Anruf");
        // The first button sets three values in edit together: DirectSipFlowEnabled,
        // Assistant.Enabled and StartNode ki. It then redraws so the checkboxes show them. The
        // check button commits grid edits before Rules.Validate(edit) and shows either the success
        // text or one issue per line.
        ready.Controls.Add(Actions(
            Button("Direkte SIP-Anrufe mit KI starten", () => { edit.DirectSipFlowEnabled = true; edit.Assistant.Enabled = true; edit.StartNode = "ki"; status.Text = "Direkter SIP-Ablauf startet bei der KI. CTI-Leitungen bleiben davon unberührt und werden unter CTI-Zentrale separat gesteuert."; Navigate("Fragen & Befehle"); }, primary:true),
            Button("Einstellungen prüfen", () => { CommitGrids(); var issues=Rules.Validate(edit); MessageBox.Show(this, issues.Count==0?"Fragen, Befehle und Ablauf sind formal gültig.":string.Join("\r\n", issues), "Prüfung"); }),
            Button("KI & Wissen", () => Navigate("KI & Wissen")),
            Button("E-Mail einrichten", () => Navigate("E-Mail & Aufnahmen")),
            Button("Anschluss-Assistent", () => Navigate("Anschluss-Assistent"))));
        ready.Controls.Add(new Label { AutoSize = true, ForeColor = muted, MaximumSize=new Size(900,0), Text = "Empfehlung: Erst einen Testanruf durchführen. Prüfen, ob Name, Rufnummer und alle Pflichtfelder korrekt im Bereich Kontakte & Gespräche landen. Erst danach automatische E-Mail oder weitere Befehle aktivieren." });
    }
    /// <summary>
    /// Unlike the assistant page, nothing here goes through edit: contacts and conversations are
    /// read from repo and changed in repo directly.
    /// </summary>
    private void ContactsAndConversationsPage()
    {
        Title("Haupttelefonbuch & Gespräche", "Das zentrale Haupttelefonbuch liegt auf diesem AnrufPilot-Server. Namen, die an einem CTI-Client direkt in der Anrufliste eingetragen werden, werden hier gespeichert und sofort an alle verbundenen Clients synchronisiert.");
        var phonebook=Group("Zentrales Haupttelefonbuch");
        var contactGrid=Grid<CallerContact>(repo.GetContacts(int.MaxValue),
            ("Name","Name"),("Phone","Rufnummer"),("Calls","Kontakte"),("LastSeen","Zuletzt"),("Notes","Notiz"));
        // Read-only, so a contact changes only through the dialog or the forget button below.
        contactGrid.ReadOnly=true; contactGrid.Height=260; phonebook.Controls.Add(contactGrid);
        phonebook.Controls.Add(Actions(
            Button("Kontakt anlegen / ändern", () =>
            {
                // No selected row means create mode; otherwise both boxes start with the selected
                // contact's values.
                var selected=contactGrid.CurrentRow?.DataBoundItem as CallerContact;
                using var dialog=new Form
                {
                    Text=selected == null ? "Kontakt anlegen" : "Kontakt ändern",
                    Size=new Size(620,250), MinimumSize=new Size(560,230),
                    StartPosition=FormStartPosition.CenterParent, Font=Font
                };
                var panel=new TableLayoutPanel
                {
                    Dock=DockStyle.Fill, Padding=new Padding(16),
                    ColumnCount=2, RowCount=3
                };
                // The label column sizes to its text, and the text boxes take all the remaining
                // width.
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
                dialog.Controls.Add(panel);
                var phone=new TextBox { Dock=DockStyle.Fill, Text=selected?.Phone ?? "" };
                var name=new TextBox { Dock=DockStyle.Fill, Text=selected?.Name ?? "" };
                panel.Controls.Add(new Label { Text="Rufnummer", AutoSize=true, Padding=new Padding(0,7,10,0) },0,0);
                panel.Controls.Add(phone,1,0);
                panel.Controls.Add(new Label { Text="Name", AutoSize=true, Padding=new Padding(0,7,10,0) },0,1);
                panel.Controls.Add(name,1,1);
                var buttons=new FlowLayoutPanel { Dock=DockStyle.Fill, AutoSize=true };
                // Setting DialogResult on the buttons makes them close the modal dialog with that
                // result without any click handler.
                var save=new Button { Text="Speichern", AutoSize=true, DialogResult=DialogResult.OK };
                var cancel=new Button { Text="Abbrechen", AutoSize=true, DialogResult=DialogResult.Cancel };
                buttons.Controls.Add(save);
                buttons.Controls.Add(cancel);
                panel.Controls.Add(buttons,1,2);
                // Cancel, or closing the window any other way, returns without touching the
                // phonebook.
                if(dialog.ShowDialog(this) != DialogResult.OK) return;
                var number=CtiDialPlan.Normalize(phone.Text);
                // Checked after normalization: a number shorter than five characters, or a trimmed
                // name under two characters, throws. The dialog has already closed by then.
                if(number.Length < 5 || name.Text.Trim().Length < 2)
                    throw new InvalidOperationException("Bitte eine gültige Rufnummer und einen Namen mit mindestens zwei Zeichen eingeben.");
                // The selected contact is not passed on; the normalized number alone decides which
                // entry receives the name.
                repo.SetContactNameFromCti(number,name.Text.Trim());
                // Without an integrated server only the central store changes; with one, every
                // connected client is refreshed.
                integratedCtiServer?.RefreshPhonebookForAllClients();
                Navigate("Kontakte & Gespräche");
            }, primary:true),
            Button("Gewählten Kontakt vergessen", () =>
            {
                if(contactGrid.CurrentRow?.DataBoundItem is not CallerContact contact) return;
                if(MessageBox.Show(this, "Diesen Kontakt aus dem zentralen Haupttelefonbuch entfernen?",
                    "Kontakt", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                // Removes by Id inside UpdateData, so every entry with that Id goes, and then the
                // clients are refreshed the same way as after an edit.
                repo.UpdateData(d => d.Contacts.RemoveAll(x => x.Id == contact.Id));
                integratedCtiServer?.RefreshPhonebookForAllClients();
                Navigate("Kontakte & Gespräche");
            }),
            Button("Aktualisieren", () => Navigate("Kontakte & Gespräche"))));
        phonebook.Controls.Add(new Label { AutoSize=true, MaximumSize=new Size(920,0), ForeColor=muted,
            Text="CTI-Synchronisierung: Client → Server → alle verbundenen Clients. Die Rufnummer ist der eindeutige Suchschlüssel; +49/0049 und nationale 0-Schreibweise werden beim Abgleich vereinheitlicht." });
        var convGroup = Group("Letzte KI-Gespräche");
        // Flattens each record for display: Caller becomes "Name · number", or only the number
        // when no name is stored; Fields becomes "key=value" pairs joined by " | ", e.g.
        // "ziel=Bahnhof | personen=2"; Actions are joined by commas.
        var rows = repo.GetConversations(300).Select(x => new ConversationView {
            Id = x.Id, Started = x.Started, Caller = (x.CallerName.Length>0?x.CallerName+" · ":"") + x.CallerNumber,
            Connection = x.ConnectionName,
            State = x.State, Summary = x.Summary,
            Fields = string.Join(" | ", x.Fields.Select(f=>f.Key+"="+f.Value)), Actions = string.Join(", ", x.Actions), Mail = x.MailState }).ToList();
        var convGrid = Grid(rows, ("Started","Zeit"),("Caller","Anrufer"),("Connection","Anlage"),("State","Status"),("Fields","Erfasste Angaben"),("Summary","Zusammenfassung"),("Actions","Aktionen"),("Mail","E-Mail"));
        convGrid.ReadOnly = true; convGrid.Height = 390; convGroup.Controls.Add(convGrid);
        convGroup.Controls.Add(Actions(
            Button("Als JSON-Datei exportieren", () => {
                if (convGrid.CurrentRow?.DataBoundItem is not ConversationView v) throw new InvalidOperationException("Gespräch auswählen.");
                // The grid row is only a flattened view, so the full record is read again by Id; a
                // record deleted in the meantime throws here.
                var record = repo.GetConversation(v.Id) ?? throw new InvalidOperationException("Gespräch nicht gefunden.");
                // The personal-data warning comes before the file dialog, so No ends the export
                // before any file name is asked for.
                if (MessageBox.Show(this, "Die exportierte JSON-Datei enthält personenbezogene Gesprächsdaten im Klartext. Wirklich speichern?", "Gespräch exportieren", MessageBoxButtons.YesNo, MessageBoxIcon.Warning)!=DialogResult.Yes) return;
                // The suggested name uses the start time converted to local time in yyyyMMdd-HHmm
                // form.
                using var s = new SaveFileDialog { Filter="JSON-Datei (*.json)|*.json", FileName="Anruf-" + record.Started.ToLocalTime().ToString("yyyyMMdd-HHmm") + ".json" };
                if (s.ShowDialog(this)==DialogResult.OK) File.WriteAllText(s.FileName, JsonSerializer.Serialize(record, Json.Options));
            }),
            Button("Gewählten Gesprächsdatensatz löschen", () => {
                // The && short-circuits, so the confirmation appears only when a row is selected.
                if (convGrid.CurrentRow?.DataBoundItem is ConversationView v && MessageBox.Show(this, "Diesen Gesprächsdatensatz löschen?", "Gespräch", MessageBoxButtons.YesNo)==DialogResult.Yes) {
                    repo.UpdateData(d => d.Conversations.RemoveAll(x=>x.Id==v.Id)); Navigate("Kontakte & Gespräche"); }
            })));
        Note("Gesprächsdaten sind von optionalen Audioaufnahmen getrennt. Audio wird weiterhin nur gespeichert, wenn die Aufnahmefunktion aktiv ist und die dort vorgesehene Zustimmung erfolgt.");
    }
}
