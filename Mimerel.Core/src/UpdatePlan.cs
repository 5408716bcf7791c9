/*
 * Swaps an installed Windows executable for a verified payload, and every step first passes
 * ValidatePlan. Replace keeps the old file as previous.exe in the work directory. Rollback later
 * restores that file. Confirm accepts the update only once started.txt holds the plan's ticket,
 * then deletes the backup. While a backup remains, a new Replace is refused.
 */
namespace Mimerel.Core;
public sealed record UpdatePlan(int ProcessId, string Target, string Payload, string WorkDirectory, string Sha256, long SizeBytes, string Version, string Ticket) { public string Receipt => Path.Combine(WorkDirectory, "started.txt"); public string Backup => Path.Combine(WorkDirectory, "previous.exe"); }
public static class UpdateFiles
{
    /// <summary>
    /// Checks the size and the case-insensitive SHA-256 hex first. It then reads the PE header: the
    /// MZ signature, the header offset at byte 60 (kept between 64 and length minus 100), the PE
    /// signature, and a machine field that must be x64, or x86 only when allowX86 is set.
    /// </summary>
    public static void Verify(string file,long size,string sha,bool allowX86=false){using var s=File.OpenRead(file);if(s.Length!=size||!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(s)).Equals(sha,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Il file non supera la verifica d’integrità.");s.Position=0;using var b=new BinaryReader(s);if(b.ReadUInt16()!=0x5A4D||s.Length<512)throw new InvalidDataException("Il file non è un eseguibile Windows.");s.Position=60;int off=b.ReadInt32();if(off<64||off>s.Length-100)throw new InvalidDataException("Intestazione eseguibile non valida.");s.Position=off;if(b.ReadUInt32()!=0x4550)throw new InvalidDataException("Intestazione eseguibile non valida.");ushort m=b.ReadUInt16();if(m!=0x8664&&!(allowX86&&m==0x14c))throw new InvalidDataException("Architettura Windows non valida.");}
    /// <summary>
    /// The Ticket must be a 32-hex-digit GUID. The payload must lie inside WorkDirectory and the
    /// target outside it, so the backup and receipt can never overwrite either of them.
    /// </summary>
    public static void ValidatePlan(UpdatePlan p){if(p.ProcessId<=0||!Version.TryParse(p.Version,out _)||!Guid.TryParseExact(p.Ticket,"N",out _)||!Path.IsPathFullyQualified(p.Target)||!p.Target.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)||!Path.IsPathFullyQualified(p.WorkDirectory)||!Path.IsPathFullyQualified(p.Payload)||!Path.GetFullPath(p.Payload).StartsWith(Path.GetFullPath(p.WorkDirectory)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||Path.GetFullPath(p.Target).StartsWith(Path.GetFullPath(p.WorkDirectory)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Piano di aggiornamento non valido.");}
    /// <summary>
    /// The staged copy sits in the target's own directory and is verified again before the swap. If
    /// moving it into place fails, the backup is moved back. The finally block removes a staged
    /// file left over from any failure.
    /// </summary>
    public static void Replace(UpdatePlan p){ValidatePlan(p);Verify(p.Payload,p.SizeBytes,p.Sha256);if(File.Exists(p.Backup))throw new IOException("Esiste già una copia di sicurezza.");string staged=p.Target+".mimerel-"+p.Ticket+".tmp";try{File.Copy(p.Payload,staged);Verify(staged,p.SizeBytes,p.Sha256);File.Move(p.Target,p.Backup);try{File.Move(staged,p.Target);}catch{File.Move(p.Backup,p.Target);throw;}}finally{try{File.Delete(staged);}catch{}}}
    /// <summary>
    /// The current target is first moved aside as .failed-ticket. If the restore fails, it is put
    /// back so a target still exists.
    /// </summary>
    public static void Rollback(UpdatePlan p){ValidatePlan(p);if(!File.Exists(p.Backup))return;string f=p.Target+".failed-"+p.Ticket;if(File.Exists(p.Target))File.Move(p.Target,f);try{File.Move(p.Backup,p.Target);}catch{if(File.Exists(f)&&!File.Exists(p.Target))File.Move(f,p.Target);throw;}try{File.Delete(f);}catch{}}
    public static void Confirm(UpdatePlan p){ValidatePlan(p);if(!File.Exists(p.Receipt)||File.ReadAllText(p.Receipt)!=p.Ticket)throw new IOException("L’avvio non è stato confermato.");File.WriteAllText(Path.Combine(p.WorkDirectory,".completed"),p.Version);try{File.Delete(p.Backup);}catch{}}
}
/// <summary>Composes the silent installer command for a pending update.</summary>
public static class InstallerCommand
{
    public static string Arguments(int processId,string installRoot)
    {
        // installRoot is appended without quotes, so quotes and line breaks are rejected. For
        // example, Arguments(42, @"C:\App") returns "/S /WAITPID=42 /D=C:\App".
        if(processId<=0||string.IsNullOrWhiteSpace(installRoot)||installRoot.IndexOfAny(new[]{'"','\r','\n'})>=0)throw new ArgumentException("Percorso di installazione non valido.");
        return "/S /WAITPID="+processId+" /D="+installRoot;
    }
}
