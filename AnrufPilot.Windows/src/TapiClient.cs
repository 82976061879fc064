/*
 * Drives a 32- or 64-bit TAPI helper process through line-delimited JSON: commands go to its
 * standard input and each output line becomes an Event. When the helper reports "ready", the
 * client sends a monitor command built from the cloned settings and the current SIP readiness.
 * Standard error lines and parse failures go to Error.
 */
using System.Diagnostics;
using System.Text.Json;
using AnrufPilot.Core;
namespace AnrufPilot.Windows;
internal sealed class TapiClient : IDisposable{ TapiSettings settings=new();readonly object gate=new();Process process;bool sipReady;public event Action<System.Text.Json.JsonElement> Event;public event Action<string> Error;
 /// <summary>
 /// Disposing first stops any earlier helper; the settings are cloned, so later changes by the
 /// caller do not reach Monitor.
 /// </summary>
 public void Start(TapiSettings s,bool ready){Dispose();settings=Json.Clone(s);sipReady=ready;string exe=Path.Combine(AppContext.BaseDirectory,s.Driver32Bit?"Tapi32":"Tapi64","SelriRen.Tapi.exe");if(!File.Exists(exe))throw new InvalidOperationException("TAPI-Hilfsprogramm fehlt. Bitte das gesamte Paket entpacken.");process=new(){StartInfo=new(exe){UseShellExecute=false,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,CreateNoWindow=true,StandardOutputEncoding=System.Text.Encoding.UTF8}};
// The root element is cloned so it outlives the disposed document; a line without "type" throws
// and is reported through Error.
process.OutputDataReceived+=(_,e)=>{if(e.Data is null)return;try{using var doc=JsonDocument.Parse(e.Data);var element=doc.RootElement.Clone();Event?.Invoke(element);if(element.GetProperty("type").GetString()=="ready")Monitor();}catch(Exception ex){Error?.Invoke(ex.Message);}};process.ErrorDataReceived+=(_,e)=>{if(!string.IsNullOrWhiteSpace(e.Data))Error?.Invoke("TAPI-Hilfsprogramm: "+e.Data);};process.Start();process.BeginOutputReadLine();process.BeginErrorReadLine();}
 /// <summary>
 /// The lock serialises writes with Dispose; a negative DeviceId sends no monitor command.
 /// </summary>
 void Send(object value){lock(gate)if(process is not null&&!process.HasExited){process.StandardInput.WriteLine(JsonSerializer.Serialize(value));process.StandardInput.Flush();}}void Monitor(){if(settings.DeviceId>=0)Send(new{command="monitor",device=settings.DeviceId,redirect=settings.RedirectIncoming&&sipReady,extension=settings.AssistantExtension});}
 public void SetReady(bool ready){if(sipReady==ready)return;sipReady=ready;try{Monitor();}catch(Exception ex){Error?.Invoke(ex.Message);}}
 /// <summary>
 /// Asks the helper to stop, waits two seconds, then kills it; any failure is ignored.
 /// </summary>
 public void Dispose(){lock(gate){if(process is null)return;try{if(!process.HasExited){process.StandardInput.WriteLine("{\"command\":\"stop\"}");process.StandardInput.Close();if(!process.WaitForExit(2000))process.Kill();}}catch{}process.Dispose();process=null;}}}
