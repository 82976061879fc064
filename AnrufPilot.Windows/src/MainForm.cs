/*
 * Builds German-language settings pages for licensing, local voice and AI, an external dispatch
 * interface and callback requests, using page helpers such as Title, Group, Field, Choice and
 * Actions. Each control gets a callback that writes straight into the `edit` settings object, so a
 * choice takes effect in memory at once and is persisted only through Save. Licence state is read
 * from LicenseService and the licenseScope handlers. Voice and model tests go through
 * AnnouncementService, localRuntime and LocalApi, and all of them use shutdown.Token for
 * cancellation. The callbacks page reads from and writes to Repository, then rebuilds itself with
 * Navigate.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using AnrufPilot.Core;

namespace AnrufPilot.Windows;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Win32 call that sets the thread's execution-state flags, which tell Windows whether the
    /// system or display may go idle; the return value is the previous state, or zero on failure.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    /// <summary>
    /// Services are assigned once and shared by every page the form builds.
    /// </summary>
    private readonly Repository repo;
    private readonly AnnouncementService speech;
    private readonly MpcClient mpc;
    private readonly TelephonyHub phones;
    private readonly LicenseService license;
    private readonly DispatchRouter dispatch;
    /// <summary>
    /// Settings being edited, which every control callback below writes into; the pages read their
    /// initial values from it when they are built.
    /// </summary>
    private Settings edit;
    private DataGridView? liveGrid, ordersGrid, monitorGrid, connectionGrid;
    private Label summary = new(), monitorSummary = new();
    private bool running, closing, busy, layingOut;
    private TableLayoutPanel shell = null!;
    private CtiHubServer? integratedCtiServer;
    private TapiBridge? integratedCtiTapi;
    private TextBox? integratedCtiLog;
    private Label? integratedCtiState;
    private bool integratedCtiBusy;
    private int ctiLogFlushScheduled;
    private bool ctiMaintenanceBusy;
    private Dictionary<string, Dictionary<string, GridColumnLayout>>? ctiGridLayoutCache;
    private System.Windows.Forms.Timer? ctiSettingsPersistTimer;
    private bool ctiSettingsPersistHooked;
    private System.Media.SoundPlayer? player;
    private Color background = Color.FromArgb(248, 250, 252);
    /// <summary>
    /// `muted` is the grey used for hint labels and for modules that are not unlocked; `accent`
    /// marks unlocked ones.
    /// </summary>
    private Color card = Color.White, ink = Color.FromArgb(15, 23, 42), muted = Color.FromArgb(100, 116, 139);

    /// <summary>
    /// Reads MachineGuid from HKLM\SOFTWARE\Microsoft\Cryptography. If the key or value is missing,
    /// it falls back to Environment.MachineName, and LicenseService.MachineCodeFrom turns either
    /// into the code shown on the licence page.
    /// </summary>
    private static string MachineCode()
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return LicenseService.MachineCodeFrom(key?.GetValue("MachineGuid")?.ToString() ?? Environment.MachineName);
    }

    /// <summary>
    /// Any failure, including cancellation through shutdown.Token, is caught and shown in the
    /// status bar, so a failed licence check never propagates to the caller.
    /// </summary>
    private async Task RefreshLicense()
    {
        try { await license.RefreshAsync(shutdown.Token); }
        catch (Exception) { status.Text = "Lizenzprüfung nicht erfolgreich. Status unter Lizenz & Module prüfen."; }
    }

    /// <summary>
    /// Lists each module's state once, when the page is built, so the page must be navigated to
    /// again after an activation before the checkmarks change.
    /// </summary>
    private void LicensePage()
    {
        Title("Lizenz & Module", "Lizenz online abrufen oder direkt als Lizenzcode/Datei einspielen. Privat- und Administratorschlüssel gehören ausschließlich ins Lizenzstudio.");
        var info = (Group("Dieser Arbeitsplatz"));
        TextBox machine = new() { Text = license.MachineCode, ReadOnly = true, Width = 520 };
        info.Controls.Add(machine); info.Controls.Add(Button("PC-Anfragecode kopieren", licenseScope.CopyMachineCode, false));
        info.Controls.Add(new Label { Text = license.Description, AutoSize = true, MaximumSize = new Size(850, 0) });
        info.Controls.Add(new Label { Text = "Produkt: Anruf-Piloten · Produkt-ID anrufpilot · CTI Client und TAPI-Connector sind Bestandteil derselben Produktlizenz.", AutoSize = true, MaximumSize = new Size(850, 0), ForeColor = muted });
        info.Controls.Add(Field("E-Mail des Lizenznehmers", edit.License.Email, licenseScope.SetEmail));
        // "Online-Lizenz abrufen" fetches the licence by e-mail; "Online-Status prüfen" refreshes it.
        info.Controls.Add(Actions(AsyncButton("Online-Lizenz abrufen", licenseScope.RetrieveLicenseAsync, true),
            AsyncButton("Online-Status prüfen", licenseScope.RefreshLicenseAsync, false),
            AsyncButton("CALNOREX Verbindung prüfen", () => licenseScope.ShowServerStatusAsync(), false)));
        var manual = Group("Manuelle Freischaltung · Lizenzcode oder Lizenzdatei");
        TextBox tokenBox;
        manual.Controls.Add(new Label { Text = "Hier den im LizenzStudio kopierten Lizenzcode einfügen (z. B. DP1....)", AutoSize = true, ForeColor = muted });
        manual.Controls.Add(tokenBox = new TextBox { Width = 800, Height = 78, Multiline = true, ScrollBars = ScrollBars.Vertical });
        // Passes the box to licenseScope so that its paste handler can fill the same control that
        // the activation button reads.
        licenseScope.tokenBox = tokenBox;
        manual.Controls.Add(Actions(
            Button("Aus Zwischenablage einfügen", licenseScope.PasteToken),
            Button("Lizenzcode aktivieren", ActivateLicenseCode, true),
            Button("Lizenzdatei auswählen", ActivateLicenseFile)));
        manual.Controls.Add(new Label { Text = "Damit lässt sich eine im LizenzStudio erzeugte und signierte Lizenz auch dann einspielen, wenn die Serverübertragung gerade gestört ist. Online-Lizenzen werden weiterhin regelmäßig gegen den Lizenzserver geprüft.", AutoSize = true, MaximumSize = new Size(850, 0), ForeColor = muted });
        var modules = Group("Freischaltungen");
        // Allows is asked twice per module, once for the label text and once for its colour.
        foreach (var module in LicenseService.Modules) modules.Controls.Add(new Label { Text = (license.Allows(module.Key) ? "✓ Freigeschaltet: " : "○ Nicht freigeschaltet: ") + module.Value, AutoSize = true, ForeColor = license.Allows(module.Key) ? accent : muted });
        Note("Basisbetrieb bleibt ohne Lizenz möglich: Ansagen, Zeitpläne, Menüs und ein eingehendes Gespräch. Lizenzdatei und Lizenzcode werden lokal kryptografisch geprüft und müssen zu diesem PC sowie zum Produkt Anruf-Piloten passen. Mietlizenzen benötigen zusätzlich regelmäßige Onlinebestätigung; der Offline-Puffer beträgt höchstens 72 Stunden.");
    }

    /// <summary>
    /// LanguageLabel and LanguageCode are inverse lookups. A code outside the list is shown as
    /// "Deutsch", and picking "Deutsch" stores de-DE, so an unlisted code such as sv-SE is replaced
    /// once the user changes the language.
    /// </summary>
    private static string LanguageLabel(string code) => code switch { "en-US" => "Englisch", "nl-NL" => "Niederländisch", "fr-FR" => "Französisch", "pl-PL" => "Polnisch", "tr-TR" => "Türkisch", "es-ES" => "Spanisch", "it-IT" => "Italienisch", "pt-PT" => "Portugiesisch", _ => "Deutsch" };
    private static string LanguageCode(string label) => label switch { "Englisch" => "en-US", "Niederländisch" => "nl-NL", "Französisch" => "fr-FR", "Polnisch" => "pl-PL", "Türkisch" => "tr-TR", "Spanisch" => "es-ES", "Italienisch" => "it-IT", "Portugiesisch" => "pt-PT", _ => "de-DE" };
    /// <summary>
    /// Derives the preset label from the current settings. An OpenAI conversation engine wins;
    /// otherwise the chat model decides. Both qwen3.5 and qwen3 models map to labels, so qwen3:8b
    /// shows as "empfohlen" even though applying that preset stores qwen3.5:9b. Any other model,
    /// such as qwen3:1.7b, shows as "leicht".
    /// </summary>
    private string AiPreset() => edit.Ai.ConversationEngine is "OpenAI" ? "Cloud · Realtime"
        : edit.Local.ChatModel switch { "qwen3.5:27b" => "Kostenlos lokal · maximale Qualität", "qwen3.5:9b" => "Kostenlos lokal · empfohlen", "qwen3.5:4b" => "Kostenlos lokal · schnell", "qwen3.5:2b" => "Kostenlos lokal · leicht", "qwen3:14b" => "Kostenlos lokal · maximale Qualität", "qwen3:8b" => "Kostenlos lokal · empfohlen", "qwen3:4b" => "Kostenlos lokal · schnell", _ => "Kostenlos lokal · leicht" };
    /// <summary>
    /// Matches the preset by substring. Cloud switches only the two engines and leaves the local
    /// models as they were. Local presets set both engines to Lokal and the 1.7B voice model, and
    /// only the "leicht" branch overrides the voice model with 0.6B. For example, "Kostenlos lokal
    /// · schnell" stores qwen3.5:4b with "small" recognition.
    /// </summary>
    private void ApplyAiPreset(string value)
    {
        if (value == "Cloud · Realtime") { edit.Ai.ConversationEngine = "OpenAI"; edit.Ai.AnnouncementEngine = "OpenAI"; return; }
        edit.Ai.ConversationEngine = "Lokal"; edit.Ai.AnnouncementEngine = "Lokal"; edit.Local.TtsModel = "Qwen/Qwen3-TTS-12Hz-1.7B-CustomVoice";
        if (value.Contains("maximale")) { edit.Local.ChatModel = "qwen3.5:27b"; edit.Local.RecognitionModel = "medium"; }
        else if (value.Contains("empfohlen")) { edit.Local.ChatModel = "qwen3.5:9b"; edit.Local.RecognitionModel = "medium"; }
        else if (value.Contains("schnell")) { edit.Local.ChatModel = "qwen3.5:4b"; edit.Local.RecognitionModel = "small"; }
        else { edit.Local.ChatModel = "qwen3.5:2b"; edit.Local.RecognitionModel = "base"; edit.Local.TtsModel = "Qwen/Qwen3-TTS-12Hz-0.6B-CustomVoice"; }
    }
    /// <summary>
    /// Labels have the form "Name · description"; a speaker without a description is shown as its
    /// bare name.
    /// </summary>
    private static string VoiceLabel(string speaker) => speaker switch { "Serena" => "Serena · natürlich", "Vivian" => "Vivian · klar", "Ryan" => "Ryan · ruhig", "Aiden" => "Aiden · sachlich", _ => speaker };
    /// <summary>
    /// Keeps the text before the first '·' and trims it, so "Ryan · ruhig" becomes "Ryan", and a
    /// bare name such as "Sohee" passes through unchanged.
    /// </summary>
    private static string VoiceSpeaker(string label) => label.Split('·', 2)[0].Trim();
    /// <summary>
    /// The simple and expert groups write to the same fields (speaker, voice style, both engines),
    /// so whichever control changes last wins. The values the controls display were read when the
    /// page was built.
    /// </summary>
    private void LocalPage()
    {
        Title("Stimmen & lokale KI", "Natürliche Sprache mit einem lokalen Modell oder optional mit OpenAI. Die kostenlose lokale Variante steht bewusst an erster Stelle.");
        var simple = Group("Einfachauswahl · ohne Modellnamen");
        // One preset choice sets several engine and model fields at once. The expert and technical
        // choices on the same page keep the values they were built with until the page is rebuilt.
        simple.Controls.Add(Choice("Intelligenz", AiPreset(), new[] { "Kostenlos lokal · empfohlen", "Kostenlos lokal · maximale Qualität", "Kostenlos lokal · schnell", "Kostenlos lokal · leicht", "Cloud · Realtime" }, v => { ApplyAiPreset(v); status.Text = "KI-Preset übernommen. Speichern und Hörprobe/Testanruf durchführen."; }));
        simple.Controls.Add(Choice("Sprache", LanguageLabel(edit.Ai.Language), SimpleLanguages, v => edit.Ai.Language = LanguageCode(v)));
        simple.Controls.Add(Choice("Lokale Stimme", VoiceLabel(edit.Local.Speaker), new[] { "Serena · natürlich", "Vivian · klar", "Ryan · ruhig", "Aiden · sachlich" }, v => edit.Local.Speaker = VoiceSpeaker(v)));
        simple.Controls.Add(Field("Wie soll der Assistent sprechen?", edit.Ai.VoiceStyle, v => edit.Ai.VoiceStyle = v, multi: true));
        simple.Controls.Add(new Label { Text = "'Empfohlen' nutzt Qwen 3.5 9B und ist auf flüssige Telefonate ausgelegt. 'Maximale Qualität' nutzt Qwen 3.5 27B und braucht deutlich mehr RAM/VRAM; für Telefonie nur wählen, wenn die Antwortzeit im Test gut ist. Beide Varianten laufen lokal ohne Sprach-API-Gebühren.", AutoSize = true, MaximumSize = new Size(850, 0), ForeColor = muted });

        var expert = Group("Expertenoptionen · Stimme und Verarbeitung");
        expert.Controls.Add(Choice("Sprachausgabe", edit.Ai.AnnouncementEngine, new[] { "Lokal", "OpenAI", "Windows" }, v => edit.Ai.AnnouncementEngine = v));
        expert.Controls.Add(Choice("Gesprächsverarbeitung", edit.Ai.ConversationEngine, new[] { "Lokal", "OpenAI" }, v => edit.Ai.ConversationEngine = v));
        expert.Controls.Add(Choice("Lokales Stimmenmodell", edit.Local.TtsModel, new[] { "Qwen/Qwen3-TTS-12Hz-1.7B-CustomVoice", "Qwen/Qwen3-TTS-12Hz-0.6B-CustomVoice", "Qwen/Qwen3-TTS-12Hz-1.7B-VoiceDesign" }, v => edit.Local.TtsModel = v));
        expert.Controls.Add(Choice("Lokale Stimme", edit.Local.Speaker, new[] { "Serena", "Vivian", "Ryan", "Aiden", "Uncle_Fu", "Dylan", "Eric", "Ono_Anna", "Sohee" }, v => edit.Local.Speaker = v));
        expert.Controls.Add(Field("Stil / bei VoiceDesign Stimmbeschreibung", edit.Ai.VoiceStyle, v => edit.Ai.VoiceStyle = v, multi: true));
        expert.Controls.Add(new Label { Text = "1.7B bietet mehr Gestaltungsmöglichkeiten; 0.6B ist kleiner. Bei VoiceDesign wird die Stimme aus der Beschreibung erzeugt und kann zwischen Texten variieren. Windows-Systemstimmen sind hörbar künstlicher. Eine selbst eingesprochene WAV-Ansage ist die Alternative mit echter menschlicher Stimme.", AutoSize = true, MaximumSize = new Size(850, 0), ForeColor = muted });

        var setup = Group("Lokalen Dienst installieren");
        setup.Controls.Add(new Label { Text = "Einmalige Downloads von Python, PyTorch und Sprachmodellen; mehrere GB Speicher können nötig sein. Eine geeignete NVIDIA-GPU beschleunigt die Stimme. CPU-Betrieb kann für vorbereitete Ansagen genügen; für Gespräche zuerst die Geschwindigkeit prüfen. Es wird kein Cloud-KI-Ersatz automatisch eingeschaltet.", AutoSize = true, MaximumSize = new Size(850, 0), ForeColor = muted });
        // Starting calls Save first, so the runtime receives the settings that were just stored.
        // Stopping throws while phones.ActiveCalls is above zero, so a running conversation never
        // loses its speech service.
        setup.Controls.Add(Actions(Button("Sprachdienst installieren", () => localRuntime.Install(), true), Button("Dienst starten", () => { Save(); localRuntime.Start(edit.Local); status.Text = localRuntime.Status; }), Button("Dienst stoppen", () => { if (phones.ActiveCalls > 0) throw new InvalidOperationException("Während laufender Gespräche den Sprachdienst nicht stoppen."); localRuntime.Dispose(); status.Text = localRuntime.Status; })));
        setup.Controls.Add(Check("Lokalen Dienst mit Telefonie starten", edit.Local.AutoStart, v => edit.Local.AutoStart = v));
        setup.Controls.Add(Field("Lokaler Endpunkt", edit.Local.Endpoint, v => edit.Local.Endpoint = v.Trim()));

        var advanced = Group("Technische Modellwahl · optional");
        advanced.Controls.Add(Choice("Ollama-Modell", edit.Local.ChatModel, new[] { "qwen3.5:2b", "qwen3.5:4b", "qwen3.5:9b", "qwen3.5:27b", "qwen3:1.7b", "qwen3:4b", "qwen3:8b", "qwen3:14b" }, v => edit.Local.ChatModel = v));
        advanced.Controls.Add(Choice("Spracherkennung", edit.Local.RecognitionModel, new[] { "tiny", "base", "small", "medium" }, v => edit.Local.RecognitionModel = v));
        advanced.Controls.Add(new Label { Text = "Spracherkennung nutzt automatisch CUDA/FP16, wenn eine geeignete NVIDIA-CUDA-Laufzeit verfügbar ist, sonst CPU/INT8. 'small' ist der Geschwindigkeits-/Qualitätskompromiss; 'medium' erhöht die Erkennungsqualität, benötigt aber deutlich mehr Rechenzeit. Das Modell wird beim Start des lokalen Dienstes im Hintergrund vorgeladen.", AutoSize = true, MaximumSize = new Size(850, 0), ForeColor = muted });
        advanced.Controls.Add(Button("Ollama und Modell einrichten", () => localRuntime.InstallOllama(edit.Local.ChatModel)));
        // Timeout is limited to 15–120 s, speech-pause detection to 400–1800 ms and the noise
        // threshold to 100–3000; the values are cast to int before they are stored.
        advanced.Controls.Add(Number("Antwort-Timeout (Sekunden)", edit.Local.ResponseTimeoutSeconds, 15, 120, v => edit.Local.ResponseTimeoutSeconds = (int)v));
        advanced.Controls.Add(Number("Sprechpause erkennen (ms)", edit.Local.SilenceMs, 400, 1800, v => edit.Local.SilenceMs = (int)v));
        advanced.Controls.Add(Number("Geräuschschwelle", edit.Local.NoiseThreshold, 100, 3000, v => edit.Local.NoiseThreshold = (int)v));

        // The closures capture this local, so text edited in the Probetext field is what the
        // sample button speaks.
        string sample = "Guten Tag. Schön, dass Sie anrufen. Einen Moment bitte, ich verbinde Sie mit der Zentrale.";
        var test = Group("Hörprobe und Geschwindigkeit");
        test.Controls.Add(Field("Probetext", sample, value => sample = value, multi: true));
        test.Controls.Add(Actions(AsyncButton("Telefon-Hörprobe erzeugen", async () =>
        {
            // Commits pending grid edits into `edit` before synthesis. The local runtime is
            // started only when announcements use the Lokal engine.
            CommitGrids(); if (edit.Ai.AnnouncementEngine == "Lokal") localRuntime.Start(edit.Local);
            status.Text = "Stimme wird erzeugt. Beim ersten Aufruf werden Modelle heruntergeladen und geladen …";
            var watch = Stopwatch.StartNew();
            // PCMU is G.711 μ-law at 8 kHz with one byte per sample, which is what the duration
            // below relies on.
            byte[] audio = await speech.GetPcmuAsync(new Announcement { Id = "temporary-benchmark", Text = sample }, edit, shutdown.Token);
            // The previous player is stopped and disposed before it is replaced, so samples never
            // overlap. The raw μ-law bytes are wrapped as WAV because SoundPlayer plays only WAV
            // data.
            watch.Stop(); player?.Stop(); player?.Dispose(); player = new(new MemoryStream(WaveAudio.ToWave(audio))); player.Play();
            // The audio length is bytes divided by 8000. For example, 24000 bytes give 3.0 s of
            // audio, and if generation took longer than 3.0 s the verdict is "too slow for fluent
            // conversations".
            double seconds = audio.Length / 8000.0; status.Text = $"Erzeugung {watch.Elapsed.TotalSeconds:0.0} s · Audio {seconds:0.0} s · {(watch.Elapsed.TotalSeconds > seconds ? "für flüssige Gespräche zu langsam; Ansagen vorab speichern" : "Stimme schneller als Wiedergabe; gesamten Anruf trotzdem testen")}";
        }, true),
        AsyncButton("Lokales Sprachmodell testen", async () =>
        {
            // Starts the runtime regardless of the engine setting, then sends one fixed German
            // request with a two-minute timeout. GetProperty throws if the reply has no "say"
            // field.
            localRuntime.Start(edit.Local);
            using var api = new LocalApi(edit.Local);
            var watch = Stopwatch.StartNew(); var result = await api.JsonAsync(LocalApi.Chat, new
            {
                model = edit.Local.ChatModel,
                system = "Du bist ein deutscher Telefonassistent. Antworte kurz mit action=speak und say.",
                messages = new[] { new { role = "user", content = "Guten Tag, ich möchte einen Rückruf." } }
            }, TimeSpan.FromMinutes(2), shutdown.Token);
            watch.Stop(); MessageBox.Show(this, $"Modellantwort nach {watch.Elapsed.TotalSeconds:0.0} Sekunden:\n{result.GetProperty("say").GetString()}", "Lokaler Modelltest");
        }), Button("Wiedergabe stoppen", () => player?.Stop())));
        Note("Die Hörprobe nutzt dieselbe G.711-Telefonqualität wie Anrufe über S₀/G.711. Die tatsächliche Gesprächsverzögerung enthält zusätzlich Spracherkennung und Antwortmodell. Die lokale Gesprächsführung arbeitet abschnittsweise; OpenAI Realtime unterstützt eine flüssigere Unterbrechungsbehandlung. Stimmen und Modelle müssen auf Ihrem PC geprüft werden.");
    }

    /// <summary>
    /// Binds the generic HTTPS dispatch settings. The URL is trimmed on entry and the token field
    /// is masked.
    /// </summary>
    private void AddDispatchOptions()
    {
        var group = Group("5 · Andere Dispositionssoftware · Lizenzmodul");
        group.Controls.Add(Check("Eigene HTTPS-Schnittstelle verwenden", edit.Dispatch.HttpEnabled, value => edit.Dispatch.HttpEnabled = value));
        group.Controls.Add(Field("Bezeichnung", edit.Dispatch.Name, value => edit.Dispatch.Name = value));
        group.Controls.Add(Field("Auftragseingang (HTTPS)", edit.Dispatch.Url, value => edit.Dispatch.Url = value.Trim()));
        group.Controls.Add(Field("Zugangstoken", edit.Dispatch.BearerToken, value => edit.Dispatch.BearerToken = value, secret: true));
        group.Controls.Add(Check("Automatisch senden, nach Vorlesen und Taste 1", edit.Dispatch.AutomaticBooking, value => edit.Dispatch.AutomaticBooking = value));
        group.Controls.Add(Button("Schnittstellenformat anzeigen", () =>
        {
            // A fixed sample order, which is rendered through the same DispatchRouter.Payload and
            // Json.Options used for sending, so the preview reflects the current time-zone
            // setting.
            var order = new Order { Id = "AP-BEISPIEL", Name = "Beispielkunde", Phone = "+490000000", Pickup = new() { Street = "Startstraße", Number = "1", City = "Beispielstadt" }, Destination = new() { Street = "Zielstraße", Number = "2", City = "Beispielstadt" }, CallerConfirmed = true };
            using Form form = new() { Text = "Dispatch-Schnittstelle", Size = new(820, 650), StartPosition = FormStartPosition.CenterParent };
            form.Controls.Add(new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both, WordWrap = false, Text = "POST application/json, Idempotency-Key = request_id\r\n\r\n" + JsonSerializer.Serialize(DispatchRouter.Payload(order, edit.TimeZone), Json.Options) + "\r\n\r\nErfolg nur mit HTTP 2xx und:\r\n{\"accepted\":true,\"request_id\":\"AP-BEISPIEL\",\"job_id\":\"ID-DES-DISPATCH\"}\r\n\r\nDie Gegenseite muss dieses Format unterstützen oder einen Adapter bereitstellen. Unklare Antworten werden nie automatisch erneut gesendet." });
            form.ShowDialog(this);
        }));
        group.Controls.Add(new Label { Text = "Genau einen Dispatch aktivieren. Weitere Hersteller benötigen eine dokumentierte API und gegebenenfalls einen eigenen Adapter; eine beliebige URL allein stellt keine Kompatibilität her.", AutoSize = true, MaximumSize = new Size(800, 0), ForeColor = muted });
    }

    /// <summary>
    /// The grid is read-only, and each change goes through the repository and is followed by
    /// Navigate(page), which rebuilds the page from stored data.
    /// </summary>
    private void CallbacksPage()
    {
        Title("Rückrufe", "Allgemeine Kundenanliegen und Rückrufwünsche. Die KI vergibt dafür keine verbindlichen Termine.");
        var grid = Grid(repo.GetCallbacks(), ("Created", "Eingang"), ("Name", "Name"), ("Phone", "Rückrufnummer"), ("Reason", "Anliegen"), ("Completed", "Erledigt"));
        // FillWeight 250 against the default of 100 gives the request column two and a half times
        // the share of spare width.
        grid.ReadOnly = true; grid.Columns["Reason"]!.FillWeight = 250; Add(grid);
        // The toggle looks the record up by Id inside UpdateData and flips the stored item, not
        // the grid row. If no row is selected or no record matches, nothing changes except the
        // page refresh.
        Add(Actions(Button("Erledigt / wieder öffnen", () => { if (grid.CurrentRow?.DataBoundItem is CallbackRequest current) repo.UpdateData(d => { var item = d.Callbacks.Find(x => x.Id == current.Id); if (item is not null) item.Completed = !item.Completed; }); Navigate(page); }),
            Button("Rückruf über AP CTI", () => { if (grid.CurrentRow?.DataBoundItem is CallbackRequest callback) DialViaIntegratedCti(callback.Phone); }),
            Button("Nummer kopieren", () => { if (grid.CurrentRow?.DataBoundItem is CallbackRequest callback) Clipboard.SetText(callback.Phone); }),
            Button("Aktualisieren", () => Navigate(page))));
    }

}
