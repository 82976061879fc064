using System.Windows.Forms;
using Xunit;
using AnrufPilot.Core;

namespace AnrufPilot.Tests.Windows;

[Collection("window")]
public sealed class WindowTests
{
    /// <summary>Every key routed by MainForm.Navigate.</summary>
    private static readonly string[] Pages = ["Übersicht", "Live-Monitor", "CTI Server", "Anschluss-Assistent", "E-Mail & Aufnahmen", "Einrichtung", "Fragen & Befehle",
        "Kontakte & Gespräche", "Stimmen & Lokal", "Lizenz & Module", "Rechtliches", "Rückrufe", "Ansagen", "Zeitpläne", "Abläufe", "KI & Wissen", "Aufträge", "Verlauf", "Einstellungen"];

    [Fact]
    public void FreshDataFolderListsAndOpensEveryPage() => WindowHost.Run(w =>
    {
        Assert.Empty(Pages.Except(w.Edit.Navigation.Select(n => n.Key)));
        foreach (var page in Pages)
        {
            WindowHost.All<Button>(w.Get<FlowLayoutPanel>("sidebar")).First(b => b.Text == w.Edit.Navigation.First(n => n.Key == page).Label).PerformClick();
            WindowHost.Pump();
            Assert.Equal(page, w.Get<string>("page"));
            Assert.True(w.Content.Controls.Count > 1, page);
        }
        w.AssertClean();
    });
}
