/*
 * Drives the orders page of MainForm through WindowHost. A ride is entered in OrderDialog, saved
 * as a draft, sent to a TlsListener and then shown as accepted in the grid. The form's private
 * dispatch field is replaced by reflection so the page's router reaches the listener. OnDialog
 * handles each dialog as it opens: the confirmation is answered Yes, and the order dialog is
 * filled in two rounds, first incomplete and then complete.
 */
using System.Reflection;
using System.Windows.Forms;
using AnrufPilot.Core;
using AnrufPilot.Tests.Windows;
using AnrufPilot.Windows;
using Xunit;

namespace AnrufPilot.Tests.Dispatch;

/// <summary>
/// In xUnit, tests in the same collection never run in parallel, so only one window test is open at
/// a time.
/// </summary>
[Collection("window")]
public sealed class OrdersPageTests
{
    [Fact]
    public void OrderFromTheDialogIsSentAndShownAccepted()
    {
        using var server = new TlsListener(r => (201, $"{{\"accepted\":true,\"request_id\":\"{r.Header("Idempotency-Key")}\",\"job_id\":\"J-5\"}}"));
        WindowHost.Run(w =>
        {
            // The edited settings switch on HTTP dispatch and point it at the listener.
            w.Edit.Dispatch.HttpEnabled = true; w.Edit.Dispatch.Url = server.Url + "/auftrag";
            // the page's router, with a client that trusts the test certificate (the window's own client validates normally)
            typeof(MainForm).GetField("dispatch", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(w.Form, new DispatchRouter(w.Repo, server.Client(), w.Get<MpcClient>("mpc"), w.Get<LicenseService>("license")));
            w.Open("Aufträge");
            var pending = false;   // Mono runs no timer tick inside another: each click goes through BeginInvoke
            w.OnDialog = f =>
            {
                if (f.Text == "Fahrt bestellen") { f.DialogResult = DialogResult.Yes; return true; }
                if (f is not OrderDialog) return false;
                // While a queued click is still pending, further calls for the same dialog change
                // nothing.
                if (pending) return true;
                var boxes = WindowHost.All<TextBox>(f).ToArray();   // name, phone, pickup street/number/zip/city, destination …
                if (boxes[0].Text.Length == 0) boxes[0].Text = "Erika Muster";   // incomplete: a validation message, the dialog stays open
                else foreach (var (box, text) in boxes.Skip(1).Zip(["+49 171 234567", "Hauptstraße", "5", "", "Musterstadt", "Bahnhofplatz", "1", "", "Musterstadt"], (b, t) => (b, t))) box.Text = text;
                var ok = WindowHost.All<Button>(f).First(b => b.Text == "Übernehmen");
                // pending is set before the click is queued and cleared after it has run.
                pending = true; f.BeginInvoke(new Action(() => { ok.PerformClick(); pending = false; }));
                return true;
            };
            w.Click("Neue Fahrt");
            Assert.Contains(w.Dialogs, d => d.StartsWith("Fahrt prüfen: Rückrufnummer fehlt"));
            var order = Assert.Single(w.Repo.GetOrders());
            // With no postcode, the pickup reads as street, number and city.
            Assert.Equal((OrderState.Entwurf, "Hauptstraße 5, Musterstadt"), (order.State, order.Pickup.ToString()));

            w.Select(w.Grid(), 0);
            w.Click("An Dispatch senden");
            // Pumps up to 100 times while the order is still a draft or being sent, then once more
            // so the grid shows the final state.
            for (int i = 0; i < 100 && w.Repo.GetOrder(order.Id)!.State is OrderState.Entwurf or OrderState.Senden; i++) WindowHost.Pump();
            WindowHost.Pump();
            // Exactly one request was made, keyed by the order id.
            Assert.Equal(order.Id, Assert.Single(server.Requests).Header("Idempotency-Key"));
            Assert.Equal(OrderState.Angenommen, w.Grid().Rows[0].Cells["State"].Value);
            Assert.Equal("J-5", w.Repo.GetOrder(order.Id)!.RemoteId);
            Assert.Empty(w.Errors);
        });
    }
}
