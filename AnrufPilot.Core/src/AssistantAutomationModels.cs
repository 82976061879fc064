/*
 * Configuration models for an automated phone assistant. AssistantAutomationSettings holds on/off
 * switches, an email subject text and three lists: questions to ask, commands and keypad
 * shortcuts. Each of these lists starts from a factory method in AssistantDefaults. Every call to
 * those factory methods builds a new list with new items, so separate settings objects never share
 * defaults. AssistantCommandResult is a separate small record that carries an outcome and a
 * message.
 */
using System;
using System.Collections.Generic;

namespace AnrufPilot.Core;

public sealed class AssistantAutomationSettings
{
    public bool Enabled { get; set; } = true;
    public bool AutoEmailSummary { get; set; }
    public bool LearnCallerNames { get; set; } = true;
    public bool GreetKnownCallerByName { get; set; } = true;
    public bool AskBeforeSensitiveAction { get; set; } = true;
    /// <summary>
    /// The subject is a plain string, not an interpolated one, so "{name}" stays as literal text in
    /// the stored value.
    /// </summary>
    public string EmailSubject { get; set; } = "AnrufPilot · neues Telefonanliegen von {name}";
    /// <summary>
    /// Each property initializer calls the factory for every new settings object, so editing one
    /// instance's list leaves the others and the defaults unchanged.
    /// </summary>
    public List<AssistantQuestion> Questions { get; set; } = AssistantDefaults.Questions();
    public List<AssistantCommand> Commands { get; set; } = AssistantDefaults.Commands();
    public List<DtmfShortcut> DtmfShortcuts { get; set; } = AssistantDefaults.DtmfShortcuts();
}

public sealed class AssistantQuestion
{
    /// <summary>
    /// "N" formats the GUID as 32 hex digits without hyphens, and [..10] keeps the first ten,
    /// giving each new question a short random Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..10];
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Order is a plain integer with no uniqueness rule: two of the default questions share 30, but
    /// they differ in Mode ("Allgemein" and "Taxi").
    /// </summary>
    public int Order { get; set; } = 10;
    public string Mode { get; set; } = "Alle";
    public string Label { get; set; } = "Neue Frage";
    public string Key { get; set; } = "feld";
    public string Question { get; set; } = "Was darf ich dazu notieren?";
    public bool Required { get; set; }
    public string Kind { get; set; } = "Text"; // Text, Name, Telefon, Datum/Uhrzeit, Adresse, Zahl
    public string Hint { get; set; } = "";
}

public sealed class AssistantCommand
{
    /// <summary>
    /// Generated the same way as the question Id, but the built-in commands replace it with fixed
    /// Ids.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..10];
    public bool Enabled { get; set; } = true;
    public string Name { get; set; } = "Neuer Befehl";
    public string Trigger { get; set; } = "Wenn der Anrufer ausdrücklich darum bittet";
    public string Action { get; set; } = "Speichern";
    public string Target { get; set; } = "";
    public bool RequiresConfirmation { get; set; } = true;
}

public sealed class DtmfShortcut
{
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Digit is a string rather than a number so that keys such as "#" fit.
    /// </summary>
    public string Digit { get; set; } = "0";
    public string Name { get; set; } = "Zum Hauptmenü";
    public string TargetNode { get; set; } = "menu";
    public bool DuringAi { get; set; } = true;
}

public static class AssistantDefaults
{
    /// <summary>
    /// Eight questions spread across the modes "Alle", "Allgemein" and "Taxi". Only "note" has
    /// Required set to false.
    /// </summary>
    public static List<AssistantQuestion> Questions() => [
        new() { Order = 10, Mode = "Alle", Label = "Name", Key = "name", Question = "Wie darf ich Sie ansprechen?", Required = true, Kind = "Name", Hint = "Vor- und/oder Nachname" },
        new() { Order = 20, Mode = "Alle", Label = "Rückrufnummer", Key = "phone", Question = "Unter welcher Nummer können wir Sie erreichen?", Required = true, Kind = "Telefon", Hint = "Bei übermittelter Rufnummer nur bestätigen lassen" },
        new() { Order = 30, Mode = "Allgemein", Label = "Anliegen", Key = "reason", Question = "Worum geht es genau?", Required = true, Kind = "Text" },
        new() { Order = 30, Mode = "Taxi", Label = "Abholzeit", Key = "pickup_time", Question = "Wann möchten Sie abgeholt werden?", Required = true, Kind = "Datum/Uhrzeit" },
        new() { Order = 40, Mode = "Taxi", Label = "Abholadresse", Key = "pickup", Question = "Wo sollen wir Sie abholen? Bitte Straße, Hausnummer und Ort.", Required = true, Kind = "Adresse" },
        new() { Order = 50, Mode = "Taxi", Label = "Zieladresse", Key = "destination", Question = "Wohin möchten Sie fahren? Bitte Straße, Hausnummer und Ort.", Required = true, Kind = "Adresse" },
        new() { Order = 60, Mode = "Taxi", Label = "Personen", Key = "passengers", Question = "Mit wie vielen Personen fahren Sie?", Required = true, Kind = "Zahl" },
        new() { Order = 90, Mode = "Alle", Label = "Besonderheiten", Key = "note", Question = "Gibt es noch etwas, das wir wissen sollten?", Required = false, Kind = "Text" },
    ];

    /// <summary>
    /// Both "0" and "#" point to "menu". "1" is the only default with DuringAi set to false.
    /// </summary>
    public static List<DtmfShortcut> DtmfShortcuts() => [
        new() { Digit = "0", Name = "Zum Hauptmenü", TargetNode = "menu", DuringAi = true },
        new() { Digit = "#", Name = "Zum Hauptmenü", TargetNode = "menu", DuringAi = true },
        new() { Digit = "1", Name = "Fahrt / Anliegen mit KI aufnehmen", TargetNode = "ki", DuringAi = false },
        new() { Digit = "2", Name = "Mit Zentrale / Fahrer verbinden", TargetNode = "handy", DuringAi = true },
    ];

    /// <summary>
    /// The "mail" command sets Enabled = false, so of the three built-in commands only "human" and
    /// "callback" start out enabled.
    /// </summary>
    public static List<AssistantCommand> Commands() => [
        new() { Id = "human", Name = "Mit Zentrale verbinden", Trigger = "Anrufer möchte ausdrücklich mit einem Menschen oder der Zentrale sprechen", Action = "Weiterleiten", RequiresConfirmation = false },
        new() { Id = "callback", Name = "Rückrufwunsch speichern", Trigger = "Anrufer bittet um einen Rückruf", Action = "Rückruf speichern", RequiresConfirmation = true },
        new() { Id = "mail", Name = "Anliegen per E-Mail senden", Trigger = "Anliegen ist vollständig und soll an die Bearbeitung gesendet werden", Action = "E-Mail senden", RequiresConfirmation = false, Enabled = false },
    ];
}

/// <summary>
/// End defaults to false, so callers can pass only Ok and Message.
/// </summary>
public sealed record AssistantCommandResult(bool Ok, string Message, bool End = false);
