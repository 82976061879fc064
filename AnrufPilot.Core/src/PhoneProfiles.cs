/*
 * Maps a phone-system profile name to preset values in a Settings object and to a German setup
 * guide. Names supplies the six selectable profile strings, and Apply and Help match a name
 * against those same literals exactly. Apply only overwrites the fields its branch names, so
 * values from an earlier profile or from user input stay in place.
 */
namespace AnrufPilot.Core;

public static class PhoneProfiles
{
    /// <summary>
    /// A new array is built on every access, so callers may change it without affecting later
    /// reads. The entries must stay identical to the literals in Apply and Help, because the
    /// comparisons are exact and case-sensitive.
    /// </summary>
    public static string[] Names => new[] {
        "FRITZ!Box direkt", "Auerswald hinter FRITZ!Box", "SIP-PBX / Cloud-PBX", "Windows-TAPI / Hersteller-Treiber", "Allgemein SIP", "Nur ISDN/analog"
    };

    /// <summary>
    /// Changes only the fields named in the matching branch and never resets the others. For
    /// example, applying "FRITZ!Box direkt" and then "Allgemein SIP" keeps Server as "fritz.box"
    /// and MaxConcurrentCalls as 1.
    /// </summary>
    public static void Apply(Settings s, string name)
    {
        // The name is stored before any matching, so a name that fits no branch, such as "Nur
        // ISDN/analog", still becomes the recorded profile with no other change.
        s.Sip.Profile = name;
        if (name == "FRITZ!Box direkt")
        {
            // This is the only branch that sets Server and MaxConcurrentCalls; the bridge transfer
            // method is chosen here instead of REFER.
            s.Sip.Server = "fritz.box"; s.Sip.TransferMethod = "Brücke"; s.Sip.Register = true; s.Sip.MaxConcurrentCalls = 1;
            // Turns off both TAPI flags, so a TAPI setup from an earlier profile does not stay
            // active alongside the direct SIP registration.
            s.Tapi.Enabled = false; s.Tapi.RedirectIncoming = false;
        }
        else if (name == "Auerswald hinter FRITZ!Box")
        {
            // Server and the TAPI flags are left unchanged, so the Auerswald address the user
            // typed survives reapplying the profile.
            s.Sip.TransferMethod = "REFER"; s.Sip.Register = true;
        }
        else if (name == "SIP-PBX / Cloud-PBX" || name == "Allgemein SIP")
        {
            // Sets the same two values as the Auerswald branch.
            s.Sip.TransferMethod = "REFER"; s.Sip.Register = true;
        }
        else if (name == "Windows-TAPI / Hersteller-Treiber")
        {
            // Only the TAPI flags change here; every SIP field keeps its current value.
            s.Tapi.Enabled = true; s.Tapi.RedirectIncoming = false;
        }
    }

    /// <summary>
    /// "Allgemein SIP" has no case of its own, so it gets the default text, as does any unmatched,
    /// empty or misspelled name.
    /// </summary>
    public static string Help(string name) => name switch
    {
        "FRITZ!Box direkt" =>
            "1. FRITZ!Box öffnen: Telefonie → Telefoniegeräte → Neues Gerät → Telefon → LAN/WLAN (IP-Telefon).\n" +
            "2. Eigenen SIP-Benutzernamen und ein starkes Passwort festlegen. Diese Daten in AnrufPilot eintragen; nicht das Router-Administratorkennwort.\n" +
            "3. Eingehende Rufnummern und abgehende Rufnummer diesem IP-Telefon zuordnen.\n" +
            "4. Server fritz.box oder die lokale IP-Adresse, PC im selben LAN. TAPI wird nicht benötigt.\n" +
            "5. Brückenweiterleitung benötigt einen weiteren gleichzeitigen Anruf und gegebenenfalls ein zweites externes Gespräch. Ausgehende Anrufe am Router erlauben, Tarif prüfen.\n" +
            "6. Für die eigentliche KI-Annahme und Client-Verteilung ist kein FRITZ!Box-CallMonitor nötig. Die SIP-Nebenstelle ist der maßgebliche Anschluss.\n" +
            "7. Von extern anrufen und Ton in beide Richtungen sowie Weiterleitung testen. Rufverteilung bei ausgeschaltetem PC in der FRITZ!Box einrichten.\n" +
            "Die Menünamen und verfügbaren Funktionen hängen von Modell und FRITZ!OS ab. Nur FRITZ!Box-Modelle mit IP-Telefonregistrierung sind geeignet.",
        "Auerswald hinter FRITZ!Box" =>
            "Die vorhandene Amtsanbindung kann bleiben. Der PC meldet sich über LAN als interne SIP-Nebenstelle an der Auerswald an. Deren interne SIP-Funktion muss vorhanden/freigeschaltet sein.\n" +
            "Bei ISDN führt der interne FON-S₀ der FRITZ!Box üblicherweise an einen extern konfigurierten S₀-Port der Auerswald. Zwei interne S₀-Ports sind keine normale Amtsanbindung. Portrollen am konkreten Modell prüfen, laufende Verkabelung nicht auf Verdacht ändern.\n" +
            "Rufverteilung zur SIP-Nebenstelle einrichten, TAPI optional für die vorhandene Leitung verwenden. REFER-Weiterleitung zuerst testen; alternativ Brücke auswählen. Ohne interne SIP-Funktion entweder direkt an der FRITZ!Box oder über ein passendes SIP-Gateway anbinden.",
        "Windows-TAPI / Hersteller-Treiber" =>
            "Für Anlagen mit einem eigenen Windows-TAPI/TSP-Treiber kann FL AnrufPilot die vom Hersteller bereitgestellten Leitungen als CTI-Quelle verwenden. Der Hersteller-Treiber muss in Windows korrekt installiert sein und die gewünschten Leitungen in der Windows-TAPI bereitstellen. Gesprächsaudio/Sprach-KI benötigt zusätzlich einen SIP-/Audio-Weg; TAPI allein ist primär Signalisierung und Wahlsteuerung.",
        "SIP-PBX / Cloud-PBX" =>
            "FL AnrufPilot wird als SIP-Nebenstelle an einer lokalen oder gehosteten PBX angemeldet. Benötigt werden Registrar/Server, Benutzer/Nebenstelle und Passwort. Eingehende und ausgehende Nummern werden in der PBX dieser Nebenstelle zugeordnet. Unterstützt werden in diesem Stand SIP/UDP sowie G.711 A-law/µ-law; bei TLS-only- oder proprietären Cloud-Anlagen kann ein lokales SBC/Gateway oder ein herstellerspezifischer Adapter nötig sein.",
        "Nur ISDN/analog" =>
            "Eine LAN-Verbindung oder TAPI allein liefert keinen Gesprächston. Ohne SIP-Registrar ist ein passendes ISDN/Analog-SIP-Gateway oder eine zusätzliche Telefonanlage erforderlich. Die Rollen FXS/FXO bzw. interner/externer S₀ müssen passen. Das kann die Software nicht ersetzen. Danach das SIP-Profil des Gateways konfigurieren.",
        _ =>
            "Als SIP-Nebenstelle an einer lokalen Telefonanlage, einem Router mit Telefoniefunktion oder einem SIP-Gateway anmelden. Diese Version nutzt SIP/UDP mit G.711 A-law/µ-law und RTP-Tastentönen. REFER oder lokale Brücke zur Weiterleitung wählen.\n" +
            "Der Telefonanbieter bleibt in der Anlage eingerichtet; AnrufPilot nutzt deren Nebenstelle. Anbieterunabhängigkeit bedeutet deshalb keine garantierte Unterstützung jedes SIP-Trunks. TLS-only-Anschlüsse oder Systeme ohne SIP benötigen einen passenden lokalen Vermittler.\n" +
            "Server, Nebenstelle und Passwort vom Betreiber übernehmen. SIP-Authentifizierung, eingehende Rufverteilung, ausgehende Wahlberechtigung, Codec, Firewall und Besetzt/Offline-Ziel prüfen. Keine automatische Änderung an der Telefonanlage."
    };
}
