/*
 * Attaches a status strip to a hub form and runs one update check on first show, every 15 minutes
 * and on click. Each check either resumes an interrupted update or fetches the latest policy,
 * verifies its authorization token, compares versions and downloads the package once per hash.
 * Once a package is prepared and no suite tool holds its mutex, it saves a one-hour throttle,
 * starts the updater and closes the hub. The flags busy, prepared and nextAllowed are shared by
 * every check through the closure.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MasterCalculator.Updates;
namespace MeldeZa{
public static class AutoUpdate{
    static readonly string[] BusyNames={@"Local\MasterCalculator.Editor.Session",@"Local\MasterCalculator.Checksum.Session",
        @"Local\MasterCalculator.Online.Guard.calculadora",@"Local\MasterCalculator.Online.Guard.editor",@"Local\MasterCalculator.Online.Guard.checksum"};
    /// <summary>
    /// A missing mutex is skipped. One that cannot be taken at once means a tool is running, so it
    /// returns true. An abandoned mutex counts as acquired and is released.
    /// </summary>
    public static bool ToolsBusy(){
        foreach(string name in BusyNames){
            try{
                using(Mutex m=Mutex.OpenExisting(name)){
                    bool owned=false;
                    try{owned=m.WaitOne(0);}
                    catch(AbandonedMutexException){owned=true;}
                    finally{if(owned)m.ReleaseMutex();}
                    if(!owned)return true;
                }
            }catch(WaitHandleCannotBeOpenedException){}
        }
        return false;
    }
    public static string ExpectedRoot{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"MasterCalculator");}}
    public static void Log(string text){
        try{string dir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MasterCalculator","Updates");Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir,"updates.log"),DateTime.UtcNow.ToString("o")+" "+text+Environment.NewLine);}catch{}
    }
    public static void Attach(Form hub){
        // TrimEnd makes a base directory ending in a separator, such as "…\MasterCalculator\",
        // equal ExpectedRoot, which has none.
        string root=Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);
        if(!string.Equals(root,ExpectedRoot,StringComparison.OrdinalIgnoreCase)){
            Log("Atualização automática aguarda instalação da versão completa.");
            return;
        }
        var timer=new System.Windows.Forms.Timer{Interval=900000}; bool busy=false; string prepared=null,preparedHash=null;
        string throttle=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"MasterCalculator","Updates","next-check.utc");
        // If parsing fails, nextAllowed becomes DateTime.MinValue, so a damaged file lifts the
        // throttle.
        DateTime nextAllowed=DateTime.MinValue; if(File.Exists(throttle))DateTime.TryParse(File.ReadAllText(throttle),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out nextAllowed);
        var status=new Label{Dock=DockStyle.Bottom,Height=28,Text="Verificando atualizações…",Padding=new Padding(20,4,0,0),
            ForeColor=System.Drawing.Color.FromArgb(0,114,124),BackColor=System.Drawing.Color.FromArgb(225,244,240)};
        hub.Controls.Add(status);status.BringToFront();
        if(DateTime.UtcNow<nextAllowed)status.Text="Atualizações automáticas · clique para verificar";
        Func<Task> check=async()=>{
            // The busy flag stops a timer tick and a click from running overlapping checks while
            // one is paused at an await.
            if(busy||hub.IsDisposed||DateTime.UtcNow<nextAllowed)return;busy=true;
            try{
                // "--recover" stands in for a package path and selects the recover arguments
                // below.
                if(UpdateTransaction.Pending(root)){status.Text="Recuperando atualização interrompida…";prepared="--recover";}
                else{
                var doc=await Task.Run(()=>UpdatePolicy.Latest()); if(hub.IsDisposed)return;
                if(!doc.TryGetValue("available",out object avail)||!Convert.ToBoolean(avail)){status.Text="MasterCalculator está atualizada";return;}
                string token=UpdatePolicy.Text(doc,"authorization"); var auth=UpdatePolicy.Verify(token,DateTime.UtcNow,true,null);
                if(!UpdatePolicy.Newer(auth,UpdatePolicy.InstalledVersion(root),UpdatePolicy.InstalledSequence(root))){status.Text="MasterCalculator está atualizada";return;}
                status.Text="Baixando versão "+UpdatePolicy.Text(auth,"version")+" com verificação de segurança…";
                // The package is downloaded again only when the hash changed or package.zip is
                // gone. Otherwise only the token file is refreshed.
                if(prepared==null||preparedHash!=UpdatePolicy.Text(auth,"sha256")||!File.Exists(Path.Combine(prepared,"package.zip")))
                    {prepared=await Task.Run(()=>UpdatePolicy.Download(token,auth));preparedHash=UpdatePolicy.Text(auth,"sha256");}
                else File.WriteAllText(Path.Combine(prepared,"authorization.txt"),token);
                if(hub.IsDisposed)return;status.Text="Atualização pronta. Será instalada quando as ferramentas estiverem fechadas.";
                }
            // While a tool is busy, the prepared package is kept and a later check retries.
            if(prepared!=null&&!ToolsBusy()){
                // For example: --apply "<dir>" 4120 followed by the start time in ticks. The
                // process id and start time together stay distinct even if the id is later reused.
                var me=Process.GetCurrentProcess();string args=(prepared=="--recover"?"--recover .":"--apply \""+prepared+"\"")+" "+me.Id+" "+me.StartTime.ToUniversalTime().Ticks;
                // The throttle is saved before the start attempt, so a failed start still waits an
                // hour unless the user clicks.
                try{nextAllowed=DateTime.UtcNow.AddHours(1);Directory.CreateDirectory(Path.GetDirectoryName(throttle));File.WriteAllText(throttle,nextAllowed.ToString("o"));
                    Process.Start(new ProcessStartInfo(Path.Combine(root,"MasterCalculator.Updater.exe"),args){UseShellExecute=true,WorkingDirectory=root});hub.Close();}
                catch(System.ComponentModel.Win32Exception){status.Text="Instalação adiada. A versão atual continua disponível.";}
            }
            }catch(Exception ex){Log(ex.GetType().Name+": "+ex.Message);if(!hub.IsDisposed)status.Text="Não foi possível verificar atualização agora. Nova tentativa automática em 15 minutos.";}
            finally{busy=false;}
        };
        status.Cursor=Cursors.Hand;status.Click+=async(_,__)=>{nextAllowed=DateTime.MinValue;await check();};
        // The timer starts only after the first check completes.
        hub.Shown+=async(_,__)=>{await check();if(!hub.IsDisposed)timer.Start();};
        timer.Tick+=async(_,__)=>await check();hub.FormClosed+=(_,__)=>{timer.Stop();timer.Dispose();};
    }
}
}
