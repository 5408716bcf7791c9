/*
 * Tests the Windows updater against in-memory HTTP answers and temporary folders. A Fake handler
 * records every requested URI and answers through a delegate, and helpers build a minimal PE file,
 * its SHA-256 and JSON manifests. The facts cover checking and downloading a release, refusing
 * unsafe manifests and payloads, swapping the program file with backup, confirm and rollback, and
 * validating plans and installer arguments.
 */
using System.Net;
using System.Security.Cryptography;
namespace Mimerel.Tests;
public class UpdateTests
{
    sealed class Fake(Func<HttpRequestMessage,HttpResponseMessage> answer):HttpMessageHandler
    {
        public readonly List<Uri> Asked=[];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r,CancellationToken c){Asked.Add(r.RequestUri!);return Task.FromResult(answer(r));}
    }
    /// <summary>The smallest file UpdateFiles.Verify reads as a Windows program for the given machine.</summary>
    static byte[] Exe(ushort machine){var b=new byte[1024];b[0]=(byte)'M';b[1]=(byte)'Z';b[60]=128;b[128]=(byte)'P';b[129]=(byte)'E';BitConverter.GetBytes(machine).CopyTo(b,132);b[600]=7;return b;}
    static string Sha(byte[] b)=>Convert.ToHexString(SHA256.HashData(b));
    static HttpResponseMessage Bytes(byte[] b)=>new(HttpStatusCode.OK){Content=new ByteArrayContent(b)};
    /// <summary>
    /// sizeBytes and sha256 default to the real values for exe, so a test overrides only the field
    /// it wants to break.
    /// </summary>
    static HttpResponseMessage Json(string version,byte[] exe,bool installer=false,long? size=null,string? sha=null)=>new(HttpStatusCode.OK){Content=new StringContent($$"""{"version":"{{version}}","exeUrl":"https://updates.example/Mimerel.exe","sizeBytes":{{size??exe.Length}},"sha256":"{{sha??Sha(exe)}}","installer":{{(installer?"true":"false")}}}""")};
    /// <summary>
    /// Allowing a relative target lets the first test check that the client resolves it against the
    /// address it asked for.
    /// </summary>
    static HttpResponseMessage Redirect(string to)=>new(HttpStatusCode.Found){Headers={Location=new Uri(to,UriKind.RelativeOrAbsolute)}};
    static string Temp()=>Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public async Task CheckAndDownloadAGoodRelease()
    {
        // 0x8664 is the PE machine value for x64.
        var exe=Exe(0x8664);
        // The check starts at windows.json, follows the relative redirect to latest.json and then
        // the exe URL from the manifest; any other path gets a 404.
        var fake=new Fake(r=>r.RequestUri!.AbsolutePath switch{"/windows.json"=>Redirect("latest.json"),"/latest.json"=>Json("0.1.8",exe),"/Mimerel.exe"=>Bytes(exe),_=>new(HttpStatusCode.NotFound)});
        using var client=new WindowsUpdateClient(fake);
        var release=await client.Check();
        Assert.True(release.NewerThan("0.1.7"));Assert.False(release.NewerThan("0.1.8"));
        var file=Path.Combine(Temp(),"Mimerel.exe");var reported=new List<int>();
        // SyncProgress reports on the calling thread, unlike Progress<T>, so every report has
        // arrived by the time Download returns and the last one is 100.
        await client.Download(release,file,new SyncProgress(reported.Add));
        Assert.Equal(exe,File.ReadAllBytes(file));Assert.Equal(100,reported[^1]);
        // Asking for the installer switches the manifest to windows-setup.json, which the fake
        // answers with a 404, so Check throws, and the last recorded URI shows which file was
        // requested.
        await Assert.ThrowsAnyAsync<Exception>(()=>client.Check(default,true));
        Assert.Equal("https://updates.example/windows-setup.json",fake.Asked[^1].AbsoluteUri);
    }
    sealed class SyncProgress(Action<int> report):IProgress<int>{public void Report(int value)=>report(value);}

    [Fact]
    public async Task UnsafeOrUnverifiedReleasesAreRefused()
    {
        // 0x14c is the PE machine value for x86.
        var exe=Exe(0x8664);var x86=Exe(0x14c);
        // Each answer must be refused: a redirect to another host, a redirect down to http, a
        // 64001-byte body, a hash that does not match, and a non-numeric version.
        foreach(var answer in new[]{Redirect("https://elsewhere.example/windows.json"),Redirect("http://updates.example/windows.json"),Bytes(new byte[64001]),Json("0.1.8",exe,sha:"00"),Json("latest",exe)})
            await Assert.ThrowsAsync<InvalidDataException>(()=>new WindowsUpdateClient(new Fake(_=>answer)).Check());
        async Task Download(WindowsRelease release,byte[] body){var file=Path.Combine(Temp(),"Mimerel.exe");await new WindowsUpdateClient(new Fake(_=>Bytes(body))).Download(release,file);}
        var good=new WindowsRelease("0.1.8","https://updates.example/Mimerel.exe",exe.Length,Sha(exe));
        // A size one byte short, a wrong hash and a URL to a .zip each make Download refuse an
        // otherwise good file.
        await Assert.ThrowsAsync<InvalidDataException>(()=>Download(good with{SizeBytes=exe.Length-1},exe));
        await Assert.ThrowsAsync<InvalidDataException>(()=>Download(good with{Sha256=Sha(x86)},exe));
        await Assert.ThrowsAsync<InvalidDataException>(()=>Download(good with{ExeUrl="https://updates.example/Mimerel.zip"},exe));
        var portableX86=good with{Sha256=Sha(x86)};
        // An x86 file whose hash matches is still refused for a portable release because its
        // machine is not x64.
        Assert.Equal("Architettura Windows non valida.",(await Assert.ThrowsAsync<InvalidDataException>(()=>Download(portableX86,x86))).Message);
        // The same x86 file is accepted once the release is marked as an installer.
        await Download(portableX86 with{Installer=true},x86);
    }

    /// <summary>
    /// Places the target in an app folder and the payload in a separate work folder, then writes
    /// the old program to the target and the new one to the payload.
    /// </summary>
    static UpdatePlan Plan(string root,byte[] old,byte[] fresh)
    {
        var app=Directory.CreateDirectory(Path.Combine(root,"app")).FullName;var work=Directory.CreateDirectory(Path.Combine(root,"work")).FullName;
        var plan=new UpdatePlan(Environment.ProcessId,Path.Combine(app,"Mimerel.exe"),Path.Combine(work,"Mimerel.exe"),work,Sha(fresh),fresh.Length,"0.1.8",Guid.NewGuid().ToString("N"));
        File.WriteAllBytes(plan.Target,old);File.WriteAllBytes(plan.Payload,fresh);return plan;
    }

    [Fact]
    public void ReplaceThenConfirmKeepsTheNewProgramAndRollbackBringsTheOldBack()
    {
        // Changing byte 700 makes fresh differ from old while both stay valid x64 programs.
        var old=Exe(0x8664);var fresh=Exe(0x8664);fresh[700]=1;
        var plan=Plan(Temp(),old,fresh);
        UpdateFiles.Replace(plan);
        Assert.Equal(fresh,File.ReadAllBytes(plan.Target));Assert.Equal(old,File.ReadAllBytes(plan.Backup));
        // A second Replace and a Confirm made before any receipt exists both throw IOException.
        Assert.Throws<IOException>(()=>UpdateFiles.Replace(plan));
        Assert.Throws<IOException>(()=>UpdateFiles.Confirm(plan));
        // Confirm succeeds once the receipt holds the plan's ticket, then writes the version to
        // .completed in the work folder and deletes the backup.
        File.WriteAllText(plan.Receipt,plan.Ticket);UpdateFiles.Confirm(plan);
        Assert.Equal("0.1.8",File.ReadAllText(Path.Combine(plan.WorkDirectory,".completed")));Assert.False(File.Exists(plan.Backup));

        var failed=Plan(Temp(),old,fresh);
        UpdateFiles.Replace(failed);UpdateFiles.Rollback(failed);
        Assert.Equal(old,File.ReadAllBytes(failed.Target));Assert.False(File.Exists(failed.Backup));
        // After rollback the app folder holds only the restored program.
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(failed.Target)!));
    }

    [Fact]
    public void PlansAndInstallerCommandsOutsideTheRulesAreRefused()
    {
        var root=Temp();var plan=Plan(root,Exe(0x8664),Exe(0x8664));
        UpdateFiles.ValidatePlan(plan);
        // Each variant breaks one rule: process id zero, non-numeric version, a dashed ticket
        // instead of 32 hex digits, a relative target, a .bak target, a payload outside the work
        // folder, a target inside it, and a relative work folder.
        foreach(var bad in new[]{plan with{ProcessId=0},plan with{Version="nuova"},plan with{Ticket=Guid.NewGuid().ToString("D")},plan with{Target="app/Mimerel.exe"},plan with{Target=plan.Target+".bak"},
            plan with{Payload=Path.Combine(root,"Mimerel.exe")},plan with{Target=Path.Combine(plan.WorkDirectory,"Mimerel.exe")},plan with{WorkDirectory="work"}})
            Assert.Throws<InvalidDataException>(()=>UpdateFiles.ValidatePlan(bad));
        // The silent switch comes first, then the process id to wait for, with /D last and its
        // folder unquoted.
        Assert.Equal(@"/S /WAITPID=42 /D=C:\Programmi\Mimerel",InstallerCommand.Arguments(42,@"C:\Programmi\Mimerel"));
        // Refused: id zero, a blank folder, a folder containing a quote, and one containing a
        // newline followed by another switch.
        foreach(var (id,folder) in new[]{(0,@"C:\Mimerel"),(42," "),(42,"C:\\\"Mimerel"),(42,"C:\\Mimerel\n/S")})Assert.Throws<ArgumentException>(()=>InstallerCommand.Arguments(id,folder));
    }
}
