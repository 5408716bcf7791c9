/*
 * Fetches bytes from a local file or an HTTP(S) URL with size caps and redirects followed by hand,
 * then turns M3U playlists and XMLTV guides into model objects. Playlist.Parse pairs each #EXTINF
 * header with the next URL line, classifies items as live, movie or episode, and adds one series
 * entry per show name. XmlGuide.Parse inflates gzip if present, loads the XML with DTDs
 * prohibited, maps display names to channel ids and groups programmes per channel within a time
 * window.
 */
using System.Net;

namespace Mimerel.Core;
public static class Net {
 /// <summary>
 /// Automatic redirects are off so Data can check each hop itself, and one shared client with a
 /// 90-second timeout serves every call.
 /// </summary>
 static readonly HttpClient client=new(new HttpClientHandler{AllowAutoRedirect=false,AutomaticDecompression=DecompressionMethods.All}){Timeout=TimeSpan.FromSeconds(90)};
 public static async Task<byte[]> Data(string location,int limit=100_000_000){
  // Local paths and file: URIs are read directly after their on-disk length is compared with
  // limit. Plain paths are checked first so they skip URI parsing.
  if(File.Exists(location)||Uri.TryCreate(location,UriKind.Absolute,out var local)&&local.IsFile){var path=File.Exists(location)?location:new Uri(location).LocalPath;if(new FileInfo(path).Length>limit)throw new("File troppo grande.");return await File.ReadAllBytesAsync(path);}
  if(!Util.Web(location))throw new("Inserisci un indirizzo HTTP/HTTPS valido.");var url=new Uri(location);
  // Up to six hops are tried. Each 3xx Location is resolved against the current URL, must still
  // pass Util.Web, and may not drop from https to http. A 3xx without a Location header fails the
  // success check and throws.
  for(var redirect=0;redirect<6;redirect++){using var request=new HttpRequestMessage(HttpMethod.Get,url);request.Headers.UserAgent.ParseAdd("Mimerel/0.1.0");using var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead);if((int)response.StatusCode is>=300 and<400&&response.Headers.Location is{} target){var next=new Uri(url,target);if(!Util.Web(next.AbsoluteUri)||url.Scheme=="https"&&next.Scheme!="https")throw new("Reindirizzamento non sicuro.");url=next;continue;}if(!response.IsSuccessStatusCode)throw new("Il server ha rifiutato la richiesta. Verifica indirizzo e credenziali.");
   // The declared Content-Length is checked first. The running total is also checked for each 64
   // KiB chunk, because a server may omit or misstate the length.
   if(response.Content.Headers.ContentLength>limit)throw new("Risposta troppo grande.");using var stream=await response.Content.ReadAsStreamAsync();using var output=new MemoryStream();var buffer=new byte[65536];int read;while((read=await stream.ReadAsync(buffer))>0){if(output.Length+read>limit)throw new("Risposta troppo grande.");output.Write(buffer,0,read);}return output.ToArray();}
  // Reached only after six redirects in a row.
  throw new("Troppi reindirizzamenti.");
 }
 /// <summary>
 /// Strict UTF-8 that throws on invalid bytes is tried first, and any decoding error falls back to
 /// Latin-1, which accepts every byte. A leading BOM stays in the text, which Parse trims.
 /// </summary>
 public static async Task<string> Text(string u){var b=await Data(u);try{return new System.Text.UTF8Encoding(false,true).GetString(b);}catch{return System.Text.Encoding.Latin1.GetString(b);}}
}
public static class Playlist {
 /// <summary>
 /// Collects key="value" pairs under lowercase keys, and the last value wins when a key repeats.
 /// For example, tvg-ID="a" tvg-id="b" gives tvg-id → b.
 /// </summary>
 static Dictionary<string,string> Attributes(string s)=>System.Text.RegularExpressions.Regex.Matches(s,"([\\w-]+)\\s*=\\s*\"([^\"]*)\"").Cast<System.Text.RegularExpressions.Match>().GroupBy(m=>m.Groups[1].Value.ToLowerInvariant()).ToDictionary(g=>g.Key,g=>g.Last().Groups[2].Value);
 public static Result Parse(string text,string source,string location){
  // Rejects text that doesn't start with #EXTM3U after BOM and whitespace, as well as HLS media
  // playlists, which carry #EXT-X-TARGETDURATION.
  if(!text.TrimStart('\uFEFF',' ','\r','\n','\t').StartsWith("#EXTM3U")||text.Contains("#EXT-X-TARGETDURATION"))throw new("Il file non è una playlist M3U di canali.");
  // title, group and current hold the latest #EXTINF state until a URL line consumes it, and
  // ordinal counts repeats of identical entries so their ids stay distinct.
  var entries=new List<Entry>();var shows=new Dictionary<string,Entry>();var ordinal=new Dictionary<string,int>();string title="",group="",guide="";Dictionary<string,string> current=[];
  // A location that isn't an absolute URI is taken as a filesystem path, so relative URL lines
  // resolve against the playlist's own folder.
  Uri baseUri;if(!Uri.TryCreate(location,UriKind.Absolute,out baseUri))baseUri=new(Path.GetFullPath(location));
  // The guide URL comes from x-tvg-url, then url-tvg, then tvg-url. The title is the text after
  // the first comma outside quotes, so commas inside attribute values don't split it, and tvg-name
  // is used when there is no comma. A URL line is skipped unless a title is pending, and file URLs
  // count only when the playlist itself is local.
  foreach(var raw in text.Split('\n')){var line=raw.Trim().TrimStart('\uFEFF');if(line.StartsWith("#EXTM3U")){var a=Attributes(line);guide=a.GetValueOrDefault("x-tvg-url",a.GetValueOrDefault("url-tvg",a.GetValueOrDefault("tvg-url","")));continue;}if(line.StartsWith("#EXTINF:")){current=Attributes(line);var quoted=false;var comma=-1;for(var i=0;i<line.Length;i++){if(line[i]=='"')quoted=!quoted;if(line[i]==','&&!quoted){comma=i;break;}}title=comma<0?current.GetValueOrDefault("tvg-name","Canale"):line[(comma+1)..];group=current.GetValueOrDefault("group-title","");continue;}if(line.StartsWith("#EXTGRP:")){group=line[8..];continue;}if(line.Length==0||line[0]=='#'||title.Length==0)continue;if(!Uri.TryCreate(baseUri,line,out var uri)||!Util.Web(uri.AbsoluteUri)&&!(uri.IsFile&&baseUri.IsFile))continue;var key=source+"|"+uri+"|"+title+"|"+group;var n=ordinal.GetValueOrDefault(key);ordinal[key]=n+1;var kind=Kind.Live;var series="";var season=1;var episode=0;var path=uri.AbsolutePath.ToLowerInvariant();var cat=group.ToLowerInvariant();var match=System.Text.RegularExpressions.Regex.Match(title,@"^(.*?)[ ._-]*(?:S(\d{1,3})[ ._-]*E(\d{1,4})|(\d{1,3})x(\d{1,4}))(?:\b|[ ._-]).*",System.Text.RegularExpressions.RegexOptions.IgnoreCase);if(!path.Contains("/live/")){
   // An item becomes an episode if its path, title pattern or group suggests a series. Its series
   // id derives from the source and the show name, so equal names merge into one Series entry that
   // takes the first episode's group and logo. For example, "Show S02E05" gives season 2, episode
   // 5, and without a match the defaults of 1 and 0 stay.
   if(path.Contains("/series/")||match.Success||cat.Contains("serie")||cat.Contains("stagioni")){kind=Kind.Episode;var showName=match.Success?match.Groups[1].Value.Trim(' ','.','_','-'):title;series=Util.Id(source+"|series|"+showName);if(match.Success){season=int.Parse(match.Groups[2].Success?match.Groups[2].Value:match.Groups[4].Value);episode=int.Parse(match.Groups[3].Success?match.Groups[3].Value:match.Groups[5].Value);}shows.TryAdd(series,new(series,showName,group,"",Kind.Series,current.GetValueOrDefault("tvg-logo",""),"",source));}
  else if(path.Contains("/movie/")||cat.Contains("film")||cat.Contains("movie")||cat.Contains("vod")||new[]{".mp4",".mkv",".avi",".mov",".m4v"}.Contains(Path.GetExtension(path)))kind=Kind.Movie;}
  // The id combines the key with its ordinal, so a second identical line gets "|1". Clearing title
  // makes the next URL wait for a fresh #EXTINF.
  entries.Add(new(Util.Id(key+"|"+n),title,group,uri.AbsoluteUri,kind,current.GetValueOrDefault("tvg-logo",""),current.GetValueOrDefault("tvg-id",""),source,series,season,episode));title="";}
  // This runs before series entries are added, so shows alone never count as playable.
  if(entries.Count==0)throw new("Nessun canale riproducibile nella playlist.");
  // Only the first of several comma-separated guide URLs is kept, resolved against the playlist
  // location. Without one, an Xtream guide URL is derived from the playlist address when possible.
  entries.AddRange(shows.Values);if(guide.Length>0)guide=new Uri(baseUri,guide.Split(',')[0]).AbsoluteUri;else{var xtream=Xtream.FromPlaylist(baseUri);if(xtream!=null)guide=Xtream.GuideUrl(xtream);}return new(entries,guide);}
 public sealed record Result(List<Entry> Entries,string GuideUrl);
}
public static class XmlGuide {
 public static Guide Parse(byte[] data){
  // Gzip data is detected by its magic bytes and inflated under a 150-million-byte cap, checked
  // for each chunk.
  if(data.Length>2&&data[0]==0x1F&&data[1]==0x8B){using var input=new System.IO.Compression.GZipStream(new MemoryStream(data),System.IO.Compression.CompressionMode.Decompress);using var output=new MemoryStream();var buffer=new byte[65536];int read;while((read=input.Read(buffer))>0){if(output.Length+read>150_000_000)throw new("Guida troppo grande.");output.Write(buffer,0,read);}data=output.ToArray();}
  // With DTDs prohibited and no resolver set, no external entities are resolved, and the document
  // size is capped.
  using var stream=new MemoryStream(data);using var xml=System.Xml.XmlReader.Create(stream,new(){DtdProcessing=System.Xml.DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=150_000_000});var doc=System.Xml.Linq.XDocument.Load(xml);var g=new Guide();
  // Each normalized display name maps to its channel id, and a name shared by several channels
  // keeps the last one.
  foreach(var channel in doc.Descendants("channel")){var id=(string?)channel.Attribute("id")??"";foreach(var name in channel.Elements("display-name"))g.Names[Util.Normal(name.Value)]=id;}
  // A programme is dropped if its stop is missing, unparseable or not after its start, if it ended
  // over a day ago, or if it starts over seven days ahead.
  foreach(var p in doc.Descendants("programme")){var channel=(string?)p.Attribute("channel")??"";var start=Date((string?)p.Attribute("start"));var end=Date((string?)p.Attribute("stop"));if(end<=start||end<DateTimeOffset.Now.AddDays(-1)||start>DateTimeOffset.Now.AddDays(7))continue;if(!g.Rows.ContainsKey(channel))g.Rows[channel]=[];g.Rows[channel].Add(new(channel,start,end,p.Element("title")?.Value??"Programma",p.Element("desc")?.Value??""));}
  // Sorting by start keeps each channel's list chronological.
  foreach(var rows in g.Rows.Values)rows.Sort((a,b)=>a.Start.CompareTo(b.Start));
  if(g.Rows.Count==0)throw new("La guida non contiene programmi attuali o futuri.");return g;
 }
 /// <summary>
 /// Reads the XMLTV form "yyyyMMddHHmmss +hhmm". The offset comes from characters 15–19 and gets a
 /// colon inserted, and it defaults to +00:00 when the value is shorter than 20 characters. For
 /// example, a time of 203000 with +0100 parses as 20:30 at +01:00, and any failure yields
 /// MinValue.
 /// </summary>
 static DateTimeOffset Date(string? input){if(string.IsNullOrEmpty(input)||input.Length<14)return DateTimeOffset.MinValue;var value=input.Trim();var zone=value.Length>=20?value.Substring(15,5):"+0000";value=value[..14]+" "+zone.Insert(3,":");return DateTimeOffset.TryParseExact(value,"yyyyMMddHHmmss zzz",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out var parsed)?parsed:DateTimeOffset.MinValue;}
}
