using AnrufPilot.Tests.Windows;
using Xunit;

namespace AnrufPilot.Tests.Ai;

[Collection("window")]
public sealed class KnowledgePageTests
{
    // KI & Wissen: own entries, suggestions the assistant made during calls, and deleting.
    [Fact]
    public void SuggestionsFromCallsAreLoadedOnceBesideOwnEntries() => WindowHost.Run(w =>
    {
        w.Open("KI & Wissen");
        w.Click("Wissen hinzufügen");
        w.Repo.AddSuggestion("parken hof", "Parkplätze sind im Hof."); // what suggest_knowledge stores during a call
        w.Click("Neue KI-Vorschläge laden"); w.Click("Neue KI-Vorschläge laden");
        Assert.Equal(["Manuell", "KI-Vorschlag"], w.Edit.Knowledge.Select(k => k.Source));
        Assert.Equal(("parken hof", false), (w.Edit.Knowledge[1].Keywords, w.Edit.Knowledge[1].Approved)); // waits for approval
        w.Select(w.Grid(), 0); w.Click("Gewählten Eintrag löschen");
        Assert.Equal("KI-Vorschlag", w.Edit.Knowledge.Single().Source);
        w.AssertClean();
    });
}
