/*
 * Runs the app as a single instance: a named mutex decides which process continues, and any later
 * start only signals a named event so the running instance brings its window forward. The
 * surviving instance builds a repository with current-user DPAPI protect and unprotect delegates,
 * purges it, and creates a non-redirecting HttpClient. It then runs the main form while a
 * background thread turns event signals into activation calls on the UI thread. Every unhandled
 * exception ends in Fatal.
 */
using System.Net.Http;
using Microsoft.Win32;
using AnrufPilot.Core;
namespace AnrufPilot.Windows;
internal static class Program{
 public static readonly string DataDirectory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TORDAREX LABS","AnrufPilot");
 static Repository? repo;static bool restarted;static EventWaitHandle? activateSignal;
 /// <summary>
 /// Returns null if the key or value is missing, cannot be parsed, or reading throws; a value
 /// without an offset is read as UTC.
 /// </summary>
 public static DateTimeOffset? InstallationUtc(){try{using var key=Registry.CurrentUser.OpenSubKey(@"Software\TORDAREX LABS\AnrufPilot");return DateTimeOffset.TryParse(key?.GetValue("FirstInstallUtc")?.ToString(),System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.AssumeUniversal|System.Globalization.DateTimeStyles.AdjustToUniversal,out var value)?value:null;}catch{return null;}}
 [STAThread] static void Main(){
  using var mutex=new Mutex(true,@"Local\CALNOREX.AnrufPilot",out bool created);
  // A restarted instance waits up to 10 s for the old one, which still holds the mutex while it shuts down.
  if(!created&&Environment.GetCommandLineArgs().Any(x=>x is "--crash-restart" or "--maintenance-restart")){try{created=mutex.WaitOne(10000);}catch(AbandonedMutexException){created=true;}}
  using(activateSignal=new EventWaitHandle(false,EventResetMode.AutoReset,@"Local\CALNOREX.AnrufPilot.Activate"))
 {
  // Another instance owns the mutex, so this one wakes it and exits.
  if(!created){try{activateSignal.Set();}catch{}return;}
  Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
  repo=null;
  // Only a crash restart counts, so Fatal relaunches at most once in a row, while a maintenance
  // restart may still relaunch.
  restarted=Environment.GetCommandLineArgs().Any(x=>x.Equals("--crash-restart",StringComparison.OrdinalIgnoreCase));
  Application.ThreadException+=(_,e)=>Fatal(e.Exception);
  AppDomain.CurrentDomain.UnhandledException+=(_,e)=>{if(e.ExceptionObject is Exception ex)Fatal(ex);};
  try{
  repo=new Repository(DataDirectory,bytes=>System.Security.Cryptography.ProtectedData.Protect(bytes,null,System.Security.Cryptography.DataProtectionScope.CurrentUser),bytes=>System.Security.Cryptography.ProtectedData.Unprotect(bytes,null,System.Security.Cryptography.DataProtectionScope.CurrentUser));
  using var http=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(45)};
  repo.Purge();
  using var activationStop=new CancellationTokenSource();
  var form=new MainForm(repo,http);
  var activationListener=new Thread(()=>{
   while(!activationStop.IsCancellationRequested){
    // The 500 ms wait lets the loop notice cancellation; InvalidOperationException (for example,
    // before the form has a handle) is skipped unless the form is disposed.
    try{if(!activateSignal.WaitOne(500))continue;if(activationStop.IsCancellationRequested)break;if(!form.IsDisposed)form.BeginInvoke(form.ActivateFromExternal);}catch(ObjectDisposedException){break;}catch(InvalidOperationException){if(form.IsDisposed)break;}
   }
  }){IsBackground=true,Name="SelriRen Fensteraktivierung"};
  activationListener.Start();
  // Setting the event after cancelling wakes the listener at once, so the join rarely needs its
  // full second.
  try{Application.Run(form);}finally{activationStop.Cancel();try{activateSignal?.Set();}catch{}try{activationListener.Join(1000);}catch{}}
  }catch(Exception ex){Fatal(ex);}
 }
 }
 static void Fatal(Exception ex){
  try{MessageBox.Show(ex.Message,"SelriRen – unerwarteter Fehler",MessageBoxButtons.OK,MessageBoxIcon.Error);}catch{}
  // Relaunches only when the setting is on and this process was not itself started by a crash
  // restart.
  if(repo?.Settings.RestartAfterCrash==true&&!restarted&&Application.ExecutablePath is {} exe){try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe,"--crash-restart"){UseShellExecute=true});}catch{}}
  try{Application.Exit();}catch{}
 }
}
