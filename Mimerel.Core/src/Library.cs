/*
 * Keeps a media library's state and programme guide as JSON files in a per-user folder, and
 * fetches and checks Windows update packages. Store loads State and Guide when constructed,
 * falling back to backup copies, and writes through a temporary file under a lock. Guide matches
 * an Entry to its programme rows by guide id or by normalized title. WindowsUpdateClient fetches a
 * small release manifest and validates it, then streams the executable to disk while hashing it,
 * following redirects itself and only to the fixed update host.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace Mimerel.Core;

public sealed record Programme(string Channel, DateTimeOffset Start, DateTimeOffset Stop, string Title, string Detail);
public sealed record Bookmark(double Position, double Duration, DateTimeOffset Updated);
public sealed record Source(string Id, string Title, string Location, bool Xtream);
public sealed class State
{
    public List<Entry> Entries {get;set;} = [];public List<Source> Sources {get;set;} = [];public HashSet<string> Favourites {get;set;} = [];public Dictionary<string,Bookmark> Marks {get;set;} = [];
    public string GuideUrl {get;set;} = "";public DateTimeOffset? GuideUpdated {get;set;}
    public string Last {get;set;} = "";public int Volume {get;set;} = 85;
}
public sealed class Guide
{
    public Dictionary<string,List<Programme>> Rows {get;set;} = [];public Dictionary<string,string> Names {get;set;} = [];
    /// <summary>
    /// Looks up the entry's EpgId first, then maps the normalized title through Names to a row key,
    /// and yields an empty sequence when neither matches.
    /// </summary>
    public IEnumerable<Programme> For(Entry e) => Rows.GetValueOrDefault(e.EpgId) ?? Rows.GetValueOrDefault(Names.GetValueOrDefault(Util.Normal(e.Title),"")) ?? [];
    /// <summary>
    /// Takes the first programme in list order whose half-open interval [Start, Stop) contains the
    /// time, so the result depends on row order.
    /// </summary>
    public Programme? Now(Entry e,DateTimeOffset at) => For(e).FirstOrDefault(p=>p.Start<=at&&p.Stop>at);
    public Programme? Next(Entry e,DateTimeOffset at) => For(e).FirstOrDefault(p=>p.Start>at);
}
public static class Util
{
    /// <summary>
    /// Gives a lowercase SHA-256 hex string, always 64 characters, which makes a stable id for any
    /// input text.
    /// </summary>
    public static string Id(string s)=>Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
    /// <summary>
    /// FormD splits accented letters into base letter plus mark, and the filter drops the marks,
    /// spaces and punctuation, so "Télé 1" becomes "tele1".
    /// </summary>
    public static string Normal(string s)=>new string(s.Normalize(System.Text.NormalizationForm.FormD).Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
    public static bool Web(string s)=>Uri.TryCreate(s,UriKind.Absolute,out var u)&&u.Scheme is"http"or"https"&&!string.IsNullOrEmpty(u.Host);
    /// <summary>
    /// Non-finite or negative seconds show as "0:00"; 3725 shows as "1:02:05" and 65 as "1:05".
    /// </summary>
    public static string Time(double s){var x=TimeSpan.FromSeconds(Math.Max(0,double.IsFinite(s)?s:0));return x.ToString(s>=3600?@"h\:mm\:ss":@"m\:ss");}
}
public sealed class Store
{
    public State State {get;set;} = new();public Guide Guide {get;set;} = new();public string Folder{get;}
    private readonly object gate=new();
    public static string Home=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Syverix","Mimerel");
    public Store(string? folder=null)
    {
        Folder=folder??Home;Directory.CreateDirectory(Folder);
        State=Read<State>("library.json")??new();Guide=Read<Guide>("guide.json")??new();
    }
    /// <summary>
    /// Tries the main file, then its .bak copy; a missing, unreadable or null-deserialising file
    /// moves on to the next one, and default is returned only when both fail.
    /// </summary>
    private T? Read<T>(string f){foreach(var c in new[]{f,f+".bak"}){try{var v=JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(Folder,c)));if(v!=null)return v;}catch{}}return default;}
    public void Save(){lock(gate)Write("library.json",State);}
    /// <summary>
    /// Saves the library too, so the guide and library files are written together under one lock.
    /// </summary>
    public void SaveGuide(){lock(gate){Write("guide.json",Guide);Save();}}
    /// <summary>
    /// The new content goes to a .tmp file first, the current file is kept as .bak, and only then
    /// is the temp moved over it, so a failed write leaves the old file or its backup for Read.
    /// </summary>
    private void Write<T>(string n,T v){var p=Path.Combine(Folder,n);var t=p+".tmp";File.WriteAllText(t,JsonSerializer.Serialize(v));if(File.Exists(p))File.Copy(p,p+".bak",true);File.Move(t,p,true);}
}
public sealed record WindowsRelease(string Version,string ExeUrl,long SizeBytes,string Sha256,bool Installer=false)
{
    public void Validate(){
        // Accepts only a parseable version, an https URL on the update host with no user info and
        // a path ending in ".exe", a size from 512 to 300,000,000 bytes, and a 64-character hex
        // SHA-256.
        if(!System.Version.TryParse(Version,out _)||!Uri.TryCreate(ExeUrl,UriKind.Absolute,out var u)||u.Scheme!="https"||u.Host!="updates.example"||u.UserInfo.Length!=0||!u.AbsolutePath.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)||SizeBytes<512||SizeBytes>300000000||Sha256.Length!=64||!Sha256.All(Uri.IsHexDigit))throw new InvalidDataException("Informazioni di aggiornamento non valide.");
    }
    /// <summary>
    /// "0.1.2" against "0.1.1" is true; if either string fails to parse the result is false.
    /// </summary>
    public bool NewerThan(string current)=>System.Version.TryParse(Version,out var a)&&System.Version.TryParse(current,out var b)&&a>b;
}
public sealed class WindowsUpdateClient:IDisposable
{
    static readonly JsonSerializerOptions Json=new(){PropertyNameCaseInsensitive=true};
    readonly HttpClient client;
    /// <summary>
    /// Automatic redirects are off so that Get can check each hop before following it.
    /// </summary>
    public WindowsUpdateClient(HttpMessageHandler? handler=null){client=new(handler??new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromMinutes(5)};client.DefaultRequestHeaders.UserAgent.ParseAdd("Mimerel-Windows/0.1.1");}
    async Task<HttpResponseMessage> Get(string address,CancellationToken cancel)
    {
        var uri=new Uri(address);
        // Allows up to five responses; a chain that is still redirecting after the fifth ends in
        // the IOException below.
        for(var i=0;i<5;i++)
        {
            var request=new HttpRequestMessage(HttpMethod.Get,uri);request.Headers.CacheControl=new(){NoCache=true};
            var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancel);request.Dispose();
            // A relative Location is resolved against the current URI, and every hop must stay
            // https on the update host with no user info.
            if(response.StatusCode is >=HttpStatusCode.MultipleChoices and <HttpStatusCode.BadRequest&&response.Headers.Location is {} next){var target=new Uri(uri,next);response.Dispose();if(target.Scheme!="https"||target.Host!="updates.example"||target.UserInfo.Length>0)throw new InvalidDataException("Reindirizzamento dell’aggiornamento non valido.");uri=target;continue;}
            // A non-success status throws from EnsureSuccessStatusCode, and the using disposes the
            // response before the exception leaves.
            if(!response.IsSuccessStatusCode)using(response)response.EnsureSuccessStatusCode();return response;
        }
        throw new IOException("Troppi reindirizzamenti.");
    }
    public async Task<WindowsRelease> Check(CancellationToken cancel=default,bool installed=false)
    {
        // The manifest is capped at 64,000 bytes, first by its declared length and then by
        // counting the bytes actually read.
        using var response=await Get(installed?"https://updates.example/windows-setup.json":"https://updates.example/windows.json",cancel);if(response.Content.Headers.ContentLength is > 64000)throw new InvalidDataException("Risposta non valida.");using var stream=await response.Content.ReadAsStreamAsync(cancel);using var output=new MemoryStream();var buffer=new byte[4096];int count;
        while((count=await stream.ReadAsync(buffer,cancel))>0){if(output.Length+count>64000)throw new InvalidDataException("Risposta troppo grande.");output.Write(buffer,0,count);}
        var release=JsonSerializer.Deserialize<WindowsRelease>(output.ToArray(),Json)??throw new InvalidDataException("Informazioni mancanti.");release.Validate();return release;
    }
    public async Task Download(WindowsRelease release,string destination,IProgress<int>? progress=null,CancellationToken cancel=default)
    {
        release.Validate();
        try{using var response=await Get(release.ExeUrl,cancel);if(response.Content.Headers.ContentLength is long announced&&announced!=release.SizeBytes)throw new InvalidDataException("Download incompleto.");
            using(var source=await response.Content.ReadAsStreamAsync(cancel))using(var output=new FileStream(destination,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,true)){
            using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);var buffer=new byte[65536];long total=0;int last=-1,count;
            // Progress is a whole percentage, e.g. 250,000 of 1,000,000 bytes reports 25, and it
            // is reported only when the value changes.
            while((count=await source.ReadAsync(buffer,cancel))>0){total+=count;if(total>release.SizeBytes)throw new InvalidDataException("Dimensione non valida.");hash.AppendData(buffer,0,count);await output.WriteAsync(buffer.AsMemory(0,count),cancel);var value=(int)(total*100/release.SizeBytes);if(value!=last){progress?.Report(value);last=value;}}
            // Both the exact size and the SHA-256, compared without regard to case, must match the
            // validated release before the file is kept.
            if(total!=release.SizeBytes||!Convert.ToHexString(hash.GetHashAndReset()).Equals(release.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Il download non supera la verifica d’integrità.");}
            // On any failure here, the catch below deletes the destination and rethrows the
            // original exception.
            UpdateFiles.Verify(destination,release.SizeBytes,release.Sha256,release.Installer);}
        catch{try{File.Delete(destination);}catch{}throw;}
    }
    public void Dispose()=>client.Dispose();
}
