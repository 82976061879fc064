/*
 * Turns raw TAPI and SIP call events into CtiCallEvent records for the integrated CTI hub, and
 * provides the hub's test and diagnostic tools. A raw TAPI JSON event is matched to an enabled
 * TAPI line by device id, then published to connected clients, passed to phones.ObserveExternal,
 * and, when ringing, routed by the line's incoming rules through integratedCtiTapi.Redirect.
 * Virtual test calls and emulated TAPI events are kept in virtualCtiCalls until
 * EndLastVirtualCtiCall publishes their end. Replies to TAPI commands are matched to the
 * requesting client through pendingTapiCommands. Helper methods also check for the TAPI helper
 * process and launch the Windows dialer or the raw monitor.
 */
using AnrufPilot.Core;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace AnrufPilot.Windows;

internal sealed partial class MainForm: Form
{
    /// <summary>
    /// Reads the same fields as HandleIntegratedTapiCall but only records the call through
    /// TrackActiveCtiCall, with no logging, publishing or routing. A missing "device", "stateName"
    /// or "call" property, or a wrong value type, throws from GetProperty or GetInt32, and the
    /// empty catch drops the event silently.
    /// </summary>
    private void TrackIntegratedTapiCallForRecovery(JsonElement r)
    {
        try
        {
            var device = r.GetProperty("device").GetInt32();
            var stateName = r.GetProperty("stateName").GetString() ?? "Unbekannt";
            var callId = r.GetProperty("call").GetString() ?? "";
            // Optional fields fall back to defaults: direction becomes "Unbekannt" and caller or
            // called become empty strings, whether the property is absent or null.
            var direction = r.TryGetProperty("direction",out var directionValue) ? directionValue.GetString() ?? "Unbekannt" : "Unbekannt";
            var caller = r.TryGetProperty("caller",out var callerValue) ? callerValue.GetString() ?? "" : "";
            var called = r.TryGetProperty("called",out var calledValue) ? calledValue.GetString() ?? "" : "";
            // The first enabled line whose Source equals "TAPI", ignoring case, and whose DeviceId
            // matches is used, so when two lines share a device the earlier one in the list wins.
            var line = edit.CtiServer.Lines.FirstOrDefault(x=>x.Enabled && x.Source.Equals("TAPI",StringComparison.OrdinalIgnoreCase) && x.DeviceId==device);
            if(line==null)
            {
                return;
            }

            TrackActiveCtiCall(new CtiCallEvent(
                callId,
                CtiHubServer.LineKeyOf(line),
                device,
                line.Name,
                stateName,
                direction,
                caller,
                called,
                DateTimeOffset.Now));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Main path for a live TAPI call event, in this order: log it, publish it to clients, report
    /// it to phones, then apply routing if it is ringing. Any exception, including a malformed
    /// event, is logged with its message and not rethrown.
    /// </summary>
    private void HandleIntegratedTapiCall(JsonElement r)
    {
        try
        {
            var device=r.GetProperty("device").GetInt32(); var stateName=r.GetProperty("stateName").GetString()??"Unbekannt"; var callId=r.GetProperty("call").GetString()??"";
            var direction=r.TryGetProperty("direction",out var directionValue)?directionValue.GetString()??"Unbekannt":"Unbekannt"; var caller=r.TryGetProperty("caller",out var callerValue)?callerValue.GetString()??"":""; var called=r.TryGetProperty("called",out var calledValue)?calledValue.GetString()??"":"";
            var line=edit.CtiServer.Lines.FirstOrDefault(x=>x.Enabled&&x.Source.Equals("TAPI",StringComparison.OrdinalIgnoreCase)&&x.DeviceId==device);
            if(line==null)
            {
                // Unlike the recovery path, an unmatched device is logged before the event is
                // dropped, so unassigned devices show up in the CTI log.
                CtiLog($"TAPI-Rohereignis · Device {device} · {direction} · {stateName} · Anrufer '{caller}' · KEINE aktive CTI-Leitung dafür freigegeben");
                return;
            }

            CtiLog($"TAPI-Ereignis · Device {device} · {line.Name} · {direction} · {stateName} · Anrufer '{caller}' · Ziel '{called}' · Call {callId}");
            var e=new CtiCallEvent(callId,CtiHubServer.LineKeyOf(line),device,line.Name,stateName,direction,caller,called,DateTimeOffset.Now);
            // PublishCall returns how many clients received the event; when the hub is not
            // running, the null-conditional yields 0 and the log reports 0 clients.
            var sent=integratedCtiServer?.PublishCall(e)??0;
            CtiLog($"CTI-Verteilung · {line.Name} · {stateName} → {sent} Client(s)");
            // For "Eingehend" the caller is passed before the called number; for any other
            // direction, including "Unbekannt", the two numbers swap places.
            phones.ObserveExternal(new CallSignal("TAPI","tapi-"+device,line.Name,callId,direction,stateName,direction=="Eingehend"?caller:called,direction=="Eingehend"?called:caller,DateTimeOffset.Now));

            // Only the "Klingelt" state triggers routing; every other state is published and
            // reported but causes no redirect.
            if(stateName=="Klingelt")
            {
                // The current UTC time is converted with the configured edit.TimeZone before it is
                // handed to CtiIncomingRouting.Resolve together with the line.
                var now=Rules.Local(DateTimeOffset.UtcNow,edit.TimeZone);
                var action=CtiIncomingRouting.Resolve(line,now);
                if(action.Mode=="KI")
                {
                    // The assistant extension must pass Rules.ValidPhone; if it fails, the call is
                    // only logged and left to ring.
                    if(Rules.ValidPhone(line.AssistantExtension))
                    {
                        integratedCtiTapi?.Redirect(callId,line.AssistantExtension);
                        CtiLog($"{line.Name}: {action.Source} → KI-Nebenstelle {line.AssistantExtension}.");
                    }
                    else
                    {
                        CtiLog($"{line.Name}: KI-Regel aktiv, aber KI-Nebenstelle fehlt – Ruf wird nur signalisiert.");
                    }
                }
                else if(action.Mode=="Umleiten")
                {
                    // An empty or whitespace target in the resolved action falls back to the
                    // line's DefaultForwardTarget, and that value must still pass Rules.ValidPhone
                    // before a redirect is sent.
                    var target=string.IsNullOrWhiteSpace(action.Target)?line.DefaultForwardTarget:action.Target;
                    if(Rules.ValidPhone(target))
                    {
                        integratedCtiTapi?.Redirect(callId,target);
                        CtiLog($"{line.Name}: {action.Source} → Umleitung {target}.");
                    }
                    else
                    {
                        CtiLog($"{line.Name}: Umleitungsregel aktiv, aber Ziel fehlt – Ruf wird nur signalisiert.");
                    }
                }
                else
                {
                    CtiLog($"{line.Name}: {action.Source} → nur signalisieren; keine automatische Umleitung.");
                }
            }
        }
        catch(Exception ex){CtiLog("TAPI-Ereignis: "+ex.Message);}
    }
    /// <summary>
    /// Sends a made-up ringing call for one line through the hub to its connected workstations,
    /// after the user confirms a caller number. Each precondition throws InvalidOperationException
    /// with a user-facing message. ApplyLiveCtiSettings runs before the checks, so the recipient
    /// list reflects the current settings.
    /// </summary>
    private void StartVirtualCtiCall(CtiLineRule rule,string? expectedClient=null)
    {
        if(integratedCtiServer==null)
        {
            throw new InvalidOperationException("CTI-Zentrale zuerst starten. Die normale KI-/SIP-Telefonie muss dafür NICHT gestartet sein.");
        }

        ApplyLiveCtiSettings();
        if(!rule.Enabled)
        {
            throw new InvalidOperationException("Die ausgewählte Leitung '"+rule.Name+"' ist deaktiviert. Bitte in der Spalte 'An' aktivieren oder den Test über 'Testanruf für Arbeitsplatz' starten.");
        }

        var recipients=integratedCtiServer.RecipientsFor(rule);
        // The specific-workstation check comes before the empty-list check, so a named workstation
        // gets the more precise message. The name comparison ignores case.
        if(expectedClient!=null&&!recipients.Contains(expectedClient,StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Arbeitsplatz '{expectedClient}' besitzt die Leitung '{rule.Name}' aktuell nicht. Bitte 'Leitungen für Arbeitsplatz' öffnen und diese Leitung anhaken.");
        }
        if(recipients.Count==0)
        {
            throw new InvalidOperationException($"Kein verbundener Arbeitsplatz ist für '{rule.Name}' ({CtiHubServer.LineKeyOf(rule)}) freigegeben. Bitte unter 'Arbeitsplätze / Clients' die Leitungen pro Arbeitsplatz auswählen.");
        }

        using var dialog=new Form{Text="Virtueller Testanruf · "+rule.Name,Size=new Size(560,250),StartPosition=FormStartPosition.CenterParent,Font=Font};
        var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(16),ColumnCount=2,RowCount=4};
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,170));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        dialog.Controls.Add(root);
        root.Controls.Add(new Label{Text="Simulierte Anrufernummer",AutoSize=true,Padding=new Padding(0,7,8,0)},0,0);
        // Prefilled with the last saved test caller number, or with a fixed sample number when
        // none is saved.
        var caller=new TextBox{Text=string.IsNullOrWhiteSpace(edit.CtiMaintenance.LastTestCallerNumber)?"01721234567":edit.CtiMaintenance.LastTestCallerNumber,Dock=DockStyle.Fill};
        root.Controls.Add(caller,1,0);
        root.Controls.Add(new Label{Text="Leitung",AutoSize=true,Padding=new Padding(0,7,8,0)},0,1);
        root.Controls.Add(new Label{Text=$"{rule.Name}  ({CtiHubServer.LineKeyOf(rule)})",AutoSize=true,Padding=new Padding(0,7,0,0)},1,1);
        var note=new Label{Text="Es wird keine echte Telefonleitung benutzt. Empfänger: "+string.Join(", ",recipients)+". Der Ruf nimmt exakt denselben CTI-Zentrale→Client→Windows-TAPI-Weg wie ein echter eingehender Ruf.",AutoSize=true,MaximumSize=new Size(500,0),ForeColor=muted};
        root.Controls.Add(note,0,2);root.SetColumnSpan(note,2);
        var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true};
        buttons.Controls.Add(new Button{Text="Testanruf klingeln lassen",AutoSize=true,DialogResult=DialogResult.OK});
        buttons.Controls.Add(new Button{Text="Abbrechen",AutoSize=true,DialogResult=DialogResult.Cancel});
        root.Controls.Add(buttons,0,3);root.SetColumnSpan(buttons,2);
        // Closing the dialog or pressing Cancel leaves settings and state untouched.
        if(dialog.ShowDialog(this)!=DialogResult.OK)
        {
            return;
        }

        var number=caller.Text.Trim();
        if(!Rules.ValidPhone(number))
        {
            throw new InvalidOperationException("Bitte eine gültige Test-Rufnummer eingeben.");
        }

        // The accepted number is saved and persisted with repo.SetSettings so the next test dialog
        // offers it again.
        edit.CtiMaintenance.LastTestCallerNumber=number;
        repo.SetSettings(edit);
        // The id is "demo-" followed by the Guid as 32 hex digits without dashes, so it cannot
        // clash with ids from the PBX.
        var callId="demo-"+Guid.NewGuid().ToString("N");
        var evt=new CtiCallEvent(callId,CtiHubServer.LineKeyOf(rule),rule.DeviceId,rule.Name,"Klingelt","Eingehend",number,"TEST",DateTimeOffset.Now);
        // Recorded before publishing so EndLastVirtualCtiCall can find and end it later.
        virtualCtiCalls[callId]=evt;
        var sent=integratedCtiServer.PublishCall(evt);
        phones.ObserveExternal(new CallSignal("CTI-Test","cti-test-"+rule.DeviceId,rule.Name,callId,"Eingehend","Klingelt",number,"TEST",evt.Time));
        CtiLog($"VIRTUELLER TESTANRUF · {rule.Name} · {number} · Call {callId} · an {sent} Client(s) gesendet");
        status.Text=sent>0?$"Virtueller Testanruf an {sent} Client(s) gesendet.":"Testanruf lokal erzeugt, aber an keinen Client verteilt.";
        // Recipients existed when the check ran, so 0 here means every client dropped between the
        // check and the send.
        if(sent==0)
        {
            CtiLog("WARNUNG: Empfänger waren vor dem Test sichtbar, beim Senden aber nicht mehr verbunden. Bitte Client-Verbindung prüfen.");
        }
    }

    /// <summary>
    /// Ends whichever entry in virtualCtiCalls has the newest Time. This includes emulated TAPI
    /// calls, which are stored in the same dictionary. Calling it repeatedly ends the entries from
    /// newest to oldest until it throws because none are left.
    /// </summary>
    private void EndLastVirtualCtiCall()
    {
        if(integratedCtiServer==null)
        {
            throw new InvalidOperationException("CTI-Zentrale ist nicht gestartet.");
        }

        var last=virtualCtiCalls.Values.OrderByDescending(x=>x.Time).FirstOrDefault();
        if(last==null)
        {
            throw new InvalidOperationException("Es läuft kein virtueller Testanruf.");
        }

        // The with expression copies the stored record with the new state and time; the original
        // entry is unchanged until it is removed below.
        var ended=last with { State="Beendet", Time=DateTimeOffset.Now };
        var sent=integratedCtiServer.PublishCall(ended);
        phones.ObserveExternal(new CallSignal("CTI-Test","cti-test-"+last.DeviceId,last.LineName,last.CallId,"Eingehend","Beendet",last.Caller,last.Called,ended.Time));
        virtualCtiCalls.Remove(last.CallId);
        CtiLog("VIRTUELLER TESTANRUF beendet · "+last.CallId+" · an "+sent+" Client(s)");
    }

    /// <summary>
    /// Builds a JSON object shaped like a raw TAPI ringing event and sends it through
    /// HandleIntegratedTapiCall, so parsing, line matching and publishing run exactly as for a real
    /// call. Lines with a negative DeviceId are rejected, which excludes the -1 device id that
    /// PublishSipCti uses for SIP lines.
    /// </summary>
    private void EmulateIncomingTapiEvent(CtiLineRule rule)
    {
        if(integratedCtiServer==null)
        {
            throw new InvalidOperationException("CTI-Zentrale zuerst starten.");
        }

        if(!rule.Enabled||!rule.Source.Equals("TAPI",StringComparison.OrdinalIgnoreCase)||rule.DeviceId<0)
        {
            throw new InvalidOperationException("Bitte eine aktive TAPI-Leitung auswählen.");
        }

        ApplyLiveCtiSettings();
        using var dlg=new Form{Text="Eingehenden TAPI-Ruf emulieren · "+rule.Name,Size=new Size(620,315),MinimumSize=new Size(560,290),StartPosition=FormStartPosition.CenterParent,Font=Font};
        var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(16),ColumnCount=2,RowCount=5};
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,170));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        dlg.Controls.Add(root);
        var caller=new TextBox{Text=string.IsNullOrWhiteSpace(edit.CtiMaintenance.LastTestCallerNumber)?"01721234567":edit.CtiMaintenance.LastTestCallerNumber,Dock=DockStyle.Fill};
        // The called number is prefilled only for device ids 12 and 13 and is left empty for all
        // others.
        var called=new TextBox{Text=rule.DeviceId==12?"34":rule.DeviceId==13?"35":"",Dock=DockStyle.Fill};
        root.Controls.Add(new Label{Text="Simulierter Anrufer",AutoSize=true,Padding=new Padding(0,7,8,0)},0,0);root.Controls.Add(caller,1,0);
        root.Controls.Add(new Label{Text="Angerufene Nummer / Amt",AutoSize=true,Padding=new Padding(0,7,8,0)},0,1);root.Controls.Add(called,1,1);
        root.Controls.Add(new Label{Text="TAPI-Leitung",AutoSize=true,Padding=new Padding(0,7,8,0)},0,2);root.Controls.Add(new Label{Text=$"{rule.Name} · Device {rule.DeviceId} · {CtiHubServer.LineKeyOf(rule)}",AutoSize=true,Padding=new Padding(0,7,0,0)},1,2);
        var note=new Label{Text="Dieser Test erzeugt im Server exakt das gleiche JSON-Rohereignis, das SelriRen.Tapi.exe bei LINE_CALLSTATE/OFFERING liefert. Dadurch werden Parser, Leitungszuordnung, Arbeitsplatzfilter, Client, FL Connector und Dispatch geprüft – ohne den Auerswald-Treiber zu verändern. Nur ein echter Ruf bzw. der Windows-Dialer kann zusätzlich den Hersteller-TSP selbst prüfen.",AutoSize=true,MaximumSize=new Size(560,0),ForeColor=muted};
        root.Controls.Add(note,0,3);root.SetColumnSpan(note,2);
        var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true};
        buttons.Controls.Add(new Button{Text="Ruf jetzt emulieren",AutoSize=true,DialogResult=DialogResult.OK});
        buttons.Controls.Add(new Button{Text="Abbrechen",AutoSize=true,DialogResult=DialogResult.Cancel});
        root.Controls.Add(buttons,0,4);root.SetColumnSpan(buttons,2);
        if(dlg.ShowDialog(this)!=DialogResult.OK)
        {
            return;
        }

        var callerNumber=caller.Text.Trim();
        // Only the caller number is validated; the called number may stay empty and is passed on
        // as typed.
        var calledNumber=called.Text.Trim();
        if(!Rules.ValidPhone(callerNumber))
        {
            throw new InvalidOperationException("Bitte eine gültige Anrufernummer eingeben.");
        }

        edit.CtiMaintenance.LastTestCallerNumber=callerNumber;
        repo.SetSettings(edit);
        var call="emu-tapi-"+Guid.NewGuid().ToString("N");
        var virtualEvent=new CtiCallEvent(call,CtiHubServer.LineKeyOf(rule),rule.DeviceId,rule.Name,"Klingelt","Eingehend",callerNumber,calledNumber,DateTimeOffset.Now);
        virtualCtiCalls[call]=virtualEvent;
        // The anonymous type's member names become the JSON property names, so they must stay
        // "device", "stateName", "call", "direction", "caller" and "called" to be read by
        // HandleIntegratedTapiCall.
        var wire=JsonSerializer.SerializeToElement(new { type="call",device=rule.DeviceId,stateName="Klingelt",call,direction="Eingehend",caller=callerNumber,called=calledNumber });
        CtiLog($"TAPI-EINGANG EMULIERT · Device {rule.DeviceId} · {rule.Name} · {callerNumber} → {calledNumber} · Call {call}");
        // The rule object is changed in place, so its settings are saved first. The override only
        // affects routing if this rule is the same instance that HandleIntegratedTapiCall finds in
        // edit.CtiServer.Lines.
        var oldAction=rule.DefaultIncomingMode;
        var oldRules=rule.TimeRules;
        try
        {
            // Rein diagnostische Emulation: Auch wenn Klingeln verwendet wird,
            // soll hier keine reale Umleitung oder KI-Weiterleitung ausgelöst werden.
            rule.DefaultIncomingMode="Signalisieren";
            rule.TimeRules=new List<CtiTimeActionRule>();
            HandleIntegratedTapiCall(wire);
        }
        finally
        {
            // The finally block restores the saved mode and time rules even if the handler throws,
            // so the temporary values never remain on the line.
            rule.DefaultIncomingMode=oldAction;
            rule.TimeRules=oldRules;
        }
        status.Text="Eingehender TAPI-Ruf wurde im Server emuliert. Prüfe Client und Dispatch.";
    }

    /// <summary>
    /// Looks for a process named "SelriRen.Tapi", given without the .exe suffix as
    /// GetProcessesByName expects. Each Process object is disposed. If HasExited throws, for
    /// example because access is denied, that process is skipped. A failure in the process
    /// enumeration itself yields false.
    /// </summary>
    private static bool IsTapiHelperProcessRunning()
    {
        try
        {
            foreach(var process in System.Diagnostics.Process.GetProcessesByName("SelriRen.Tapi"))
            {
                using(process)
                {
                    try
                    {
                        if(!process.HasExited)
                        {
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// UseShellExecute lets the shell resolve "dialer.exe" from the system path. Any launch failure
    /// is rethrown as InvalidOperationException carrying the original message.
    /// </summary>
    private void OpenWindowsDialer()
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("dialer.exe") { UseShellExecute=true });
            status.Text="Windows-Dialer geöffnet. Dort die Auerswald-TAPI-Leitung auswählen und direkt prüfen.";
        }
        catch(Exception ex)
        {
            throw new InvalidOperationException("Windows-Dialer konnte nicht geöffnet werden: "+ex.Message);
        }
    }

    private void OpenTapiRawMonitor()
    {
        // x86 is recommended when the resolved driver mode contains "32" or the saved mode is
        // exactly "32-Bit", ignoring case; otherwise x64. For example, a resolved mode of "32-Bit"
        // gives "x86".
        var resolvedMode=(edit.CtiServer.ResolvedDriverMode??"").Trim();
        var savedMode=(edit.CtiServer.DriverMode??"").Trim();
        var recommendedArchitecture=resolvedMode.Contains("32",StringComparison.OrdinalIgnoreCase)||savedMode.Equals("32-Bit",StringComparison.OrdinalIgnoreCase)
            ?"x86"
            :"x64";
        // Only monitor executables that exist on disk are kept. Sorting on the bool puts the
        // recommended one first, so candidates[0] is launched directly when only one exists, even
        // if it is not the recommended build.
        var candidates=new List<(string Architecture,string FilePath,bool Recommended)>
        {
            ("x64",Path.Combine(AppContext.BaseDirectory,"TapiMonitor","x64","SelriRen.TapiMonitor.exe"),recommendedArchitecture=="x64"),
            ("x86",Path.Combine(AppContext.BaseDirectory,"TapiMonitor","x86","SelriRen.TapiMonitor.exe"),recommendedArchitecture=="x86")
        }.Where(x=>File.Exists(x.FilePath)).OrderByDescending(x=>x.Recommended).ToList();
        if(candidates.Count==0)
        {
            throw new InvalidOperationException("TAPI-Rohmonitor fehlt. Bitte die aktuelle Server-Version vollständig installieren/reparieren. Erwartet wird der Ordner 'TapiMonitor' im Programmverzeichnis.");
        }

        var selectedPath=candidates[0].FilePath;
        if(candidates.Count>1)
        {
            using var choice=new Form{Text="TAPI-Rohmonitor starten",Size=new Size(650,330),MinimumSize=new Size(590,300),StartPosition=FormStartPosition.CenterParent,Font=Font};
            var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,Padding=new Padding(16)};
            choice.Controls.Add(panel);
            panel.Controls.Add(new Label{AutoSize=true,MaximumSize=new Size(570,0),Text="Der Rohmonitor arbeitet unabhängig von der CTI-Zentrale und verändert keine Leitungszuordnung. Er zeigt direkt, ob Windows vom Hersteller-TSP echte eingehende Rufe erhält."});
            panel.Controls.Add(new Label{AutoSize=true,MaximumSize=new Size(570,0),ForeColor=muted,Text="Empfohlen anhand deiner Einstellung: "+recommendedArchitecture+". Bei älteren Hersteller-TSPs kann nur die 32-Bit- oder nur die 64-Bit-Sicht vollständig funktionieren. Deshalb ist die Gegenprobe absichtlich verfügbar."});
            foreach(var candidate in candidates)
            {
                var button=new Button { Text=candidate.Architecture+" Rohmonitor starten"+(candidate.Recommended?" (empfohlen)":" (Gegenprobe)"), AutoSize=true, Height=42 };
                // Each button stores its path in the form's Tag. Closing the window another way
                // leaves Tag null or DialogResult not OK, and the method returns without starting
                // anything.
                button.Click+=(_,_)=>{choice.Tag=candidate.FilePath;choice.DialogResult=DialogResult.OK;choice.Close();};
                panel.Controls.Add(button);
            }

            if(choice.ShowDialog(this)!=DialogResult.OK||choice.Tag is not string chosen)
            {
                return;
            }

            selectedPath=chosen;
        }

        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(selectedPath){UseShellExecute=true});
        status.Text="TAPI-Rohmonitor gestartet. Device 12/13 auswählen, MONITOR starten und einen echten externen Ruf auf 34/35 durchführen.";
    }

    /// <summary>
    /// Handles replies to TAPI commands, identified by their type and call id. A reply counts as a
    /// success only if its type ends with "_success", compared ordinally. The optional "result"
    /// code defaults to 0 and appears in the log only when it is non-zero.
    /// </summary>
    private void HandleIntegratedTapiOperation(JsonElement r)
    {
        try
        {
            var type=r.TryGetProperty("type",out var t)?t.GetString()??"":"";
            var call=r.TryGetProperty("call",out var c)?c.GetString()??"":"";
            if(type.Length==0)
            {
                return;
            }

            var success=type.EndsWith("_success",StringComparison.Ordinal);
            var result=r.TryGetProperty("result",out var res)?res.GetInt32():0;
            CtiLog("TAPI "+type+(call.Length>0?" · Call "+call:"")+(result!=0?" · Ergebnis "+result:""));
            // Remove takes the pending entry out, so only the first reply for a call id reaches
            // the requesting client. Replies with no call id or no pending command are only
            // logged.
            if(call.Length>0&&pendingTapiCommands.Remove(call,out var owner))
            {
                if(!success)
                {
                    // On failure, the owner intent that the requesting client registered for this
                    // call is cleared under that client's Name before the failure is reported.
                    integratedCtiServer?.ClearCallOwnerIntent(call,owner.Name);
                }

                owner.Send(new
                {
                    type="command_result",
                    operation=type,
                    ok=success,
                    reason=success?"Telefonanlage hat den Befehl bestätigt.":"Telefonanlage/TAPI hat den Befehl abgelehnt ("+result+")."
                });
            }
        }
        catch(Exception ex){CtiLog("TAPI-Befehlsrückmeldung: "+ex.Message);}
    }

    /// <summary>
    /// Maps a SIP call signal to the enabled line whose key is "sip:" plus the connection id, for
    /// example "sip:3" for connection 3. It uses -1 as the device id and the signal's own id, state
    /// and direction. Unlike the TAPI path, it records and publishes the call but applies no
    /// routing and writes no log entry. Signals for connections without an enabled line are
    /// ignored.
    /// </summary>
    private void PublishSipCti(CallSignal signal)
    {
        var key="sip:"+signal.ConnectionId;
        var line=edit.CtiServer.Lines.FirstOrDefault(x=>x.Enabled&&CtiHubServer.LineKeyOf(x)==key);
        if(line==null)
        {
            return;
        }

        var cti=new CtiCallEvent(signal.Id,key,-1,line.Name,signal.State,signal.Direction,signal.RemoteNumber,signal.LocalNumber,signal.Time);
        TrackActiveCtiCall(cti);
        integratedCtiServer?.PublishCall(cti);
    }
}
