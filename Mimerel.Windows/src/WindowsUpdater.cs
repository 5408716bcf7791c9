using System.Diagnostics;
using System.Text.Json;
using Mimerel.Core;
namespace Mimerel.Windows;
/// <summary>
/// Checks the update server, downloads a newer release into Updates\&lt;ticket&gt; beside the Store's
/// files, and hands it to the setup (installed program) or to a second run of this program
/// ("--update plan", portable program), which replaces the exe and confirms or rolls back.
/// </summary>
static class WindowsUpdater
{
    static readonly string Exe=typeof(WindowsUpdater).Assembly.Location, Updates=Path.Combine(Store.Home,"Updates");
    static void Start(string file,string arguments)=>Process.Start(new ProcessStartInfo(file,arguments){UseShellExecute=false})?.Dispose();
    static UpdatePlan Read(string plan)=>JsonSerializer.Deserialize<UpdatePlan>(File.ReadAllText(plan))??throw new InvalidDataException("Piano di aggiornamento non valido.");
    public static async Task Check(Form owner,Action close,bool manual)
    {
        var title=owner.Text;
        try
        {
            var folder=Path.GetDirectoryName(Exe)!;var installed=File.Exists(Path.Combine(folder,"Uninstall.exe"));
            using var client=new WindowsUpdateClient();var release=await client.Check(default,installed);
            if(!release.NewerThan(typeof(WindowsUpdater).Assembly.GetName().Version!.ToString(3))){if(manual)MessageBox.Show(owner,"Mimerel è aggiornato.","Mimerel");return;}
            if(MessageBox.Show(owner,"È disponibile Mimerel "+release.Version+". Installarlo ora?","Mimerel",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;
            var ticket=Guid.NewGuid().ToString("N");var work=Path.Combine(Updates,ticket);Directory.CreateDirectory(work);var payload=Path.Combine(work,Path.GetFileName(new Uri(release.ExeUrl).LocalPath));
            await client.Download(release,payload,new Progress<int>(p=>owner.Text=title+" · aggiornamento "+p+"%"));
            var id=Process.GetCurrentProcess().Id;
            if(installed){Start(payload,InstallerCommand.Arguments(id,folder));close();return;}
            var plan=new UpdatePlan(id,Exe,payload,work,release.Sha256,release.SizeBytes,release.Version,ticket);UpdateFiles.ValidatePlan(plan);
            var file=Path.Combine(work,"plan.json");File.WriteAllText(file,JsonSerializer.Serialize(plan));Start(Exe,"--update \""+file+"\"");close();
        }
        catch(Exception e){if(manual)MessageBox.Show(owner,"Aggiornamento non riuscito. "+e.Message,"Mimerel",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
        finally{if(!owner.IsDisposed)owner.Text=title;}
    }
    /// <summary>
    /// Waits for the old program to end, puts the new one in its place and starts it; without its
    /// receipt within a minute, or on any failure, the old program comes back and starts again.
    /// </summary>
    public static void Apply(string file)
    {
        var plan=Read(file);
        try
        {
            try{using var old=Process.GetProcessById(plan.ProcessId);old.WaitForExit();}catch(ArgumentException){}
            UpdateFiles.Replace(plan);Start(plan.Target,"--updated \""+file+"\"");
            for(var i=0;i<120&&!File.Exists(plan.Receipt);i++)Thread.Sleep(500);
            UpdateFiles.Confirm(plan);
        }
        catch{try{UpdateFiles.Rollback(plan);}finally{Start(plan.Target,"");}}
    }
    public static void Started(string file){var plan=Read(file);File.WriteAllText(plan.Receipt,plan.Ticket);}
    /// <summary>Deletes the work folders of finished updates, quietly.</summary>
    public static void Clean(){try{foreach(var work in Directory.GetDirectories(Updates))if(File.Exists(Path.Combine(work,".completed")))try{Directory.Delete(work,true);}catch{}}catch{}}
}
