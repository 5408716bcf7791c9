/*
 * Builds an Xtream player_api.php account URL, either from a server and credentials or from a
 * get.php playlist link. That URL is then the key for everything else. Json appends actions to it,
 * Stream swaps its path for playback URLs, and GuideUrl points it at xmltv.php. Catalog
 * authenticates and lists live, movie and series entries. Episodes expands a series later, using
 * the entry's Provider as the account.
 */
using System.Text.Json;
namespace Mimerel.Core;
public static class Xtream
{
 public static string Account(string server,string user,string password){if(!Util.Web(server)||user.Length==0||password.Length==0)throw new Exception("Inserisci server, utente e password Xtream.");return server.TrimEnd('/')+"/player_api.php?username="+Uri.EscapeDataString(user)+"&password="+Uri.EscapeDataString(password);}
 public static string? FromPlaylist(Uri u){if(!u.AbsolutePath.EndsWith("/get.php"))return null;var q=Query(u.Query);if(!q.ContainsKey("username")||!q.ContainsKey("password"))return null;var baseUrl=u.GetLeftPart(UriPartial.Path);return Account(baseUrl[..^"/get.php".Length],q["username"],q["password"]);}
 /// <summary>
 /// When a key repeats, its last value wins, and a key without '=' maps to an empty string. For
 /// example, "?a=1&amp;a=2&amp;b" gives a=2 and b="".
 /// </summary>
 public static Dictionary<string,string> Query(string q)=>q.TrimStart('?').Split('&',StringSplitOptions.RemoveEmptyEntries).Select(p=>p.Split('=',2)).GroupBy(a=>Uri.UnescapeDataString(a[0])).ToDictionary(g=>g.Key,g=>Uri.UnescapeDataString(g.Last().Length>1?g.Last()[1]:""));
 public static string GuideUrl(string account)=>account.Replace("/player_api.php?","/xmltv.php?");
 /// <summary>
 /// The root is cloned so it stays usable after the document is disposed.
 /// </summary>
 static async Task<JsonElement> Json(string account,string action="",string? id=null){using var d=JsonDocument.Parse(await Net.Data(account+(action.Length>0?"&action="+action:"")+(id!=null?"&series_id="+Uri.EscapeDataString(id):""),64000000));return d.RootElement.Clone();}
 /// <summary>
 /// A missing or null property gives "". Numbers come back as their text, so auth 1 and "1" read
 /// the same.
 /// </summary>
 static string Field(JsonElement o,string k)=>o.TryGetProperty(k,out var v)&&v.ValueKind!=JsonValueKind.Null?v.ToString():"";
 /// <summary>
 /// Any response that is not an array, such as an error object, yields no rows.
 /// </summary>
 static IEnumerable<JsonElement> Rows(JsonElement o)=>o.ValueKind==JsonValueKind.Array?o.EnumerateArray().ToArray():[];
 public static string Stream(string account,string kind,string id,string ext){var u=new Uri(account);var q=Query(u.Query);var pathBase=u.GetLeftPart(UriPartial.Path);return pathBase[..^"player_api.php".Length]+string.Join('/',new[]{kind,q.GetValueOrDefault("username",""),q.GetValueOrDefault("password",""),id+"."+(ext.Length==0?"mp4":ext)}.Select(Uri.EscapeDataString));}
 public static async Task<List<Entry>> Catalog(string account,string source)
 {
  var auth=await Json(account);if(!auth.TryGetProperty("user_info",out var info)||Field(info,"auth")!="1")throw new Exception("Accesso Xtream non riuscito.");
  var output=new List<Entry>();
  foreach(var(k,path,cats,streams,idName)in new[]{(Kind.Live,"live","get_live_categories","get_live_streams","stream_id"),(Kind.Movie,"movie","get_vod_categories","get_vod_streams","stream_id"),(Kind.Series,"series","get_series_categories","get_series","series_id")})
  {
   // Category ids map to names, and a duplicated id keeps the last name.
   var categories=Rows(await Json(account,cats)).GroupBy(c=>Field(c,"category_id")).ToDictionary(g=>g.Key,g=>Field(g.Last(),"category_name"));
   // Ids that are empty or not numeric are skipped. Source and kind go into the hashed id, so
   // equal numeric ids of different kinds don't collide. Series get no stream URL and keep the id
   // for Episodes. Live streams use ts, and the logo falls back to cover.
   foreach(var o in Rows(await Json(account,streams))){var id=Field(o,idName);if(id.Length==0||!id.All(char.IsDigit))continue;output.Add(new Entry(Util.Id(source+"|"+k+"|"+id),Field(o,"name"),categories.GetValueOrDefault(Field(o,"category_id"),""),k==Kind.Series?"":Stream(account,path,id,k==Kind.Live?"ts":Field(o,"container_extension")),k,string.IsNullOrEmpty(Field(o,"stream_icon"))?Field(o,"cover"):Field(o,"stream_icon"),Field(o,"epg_channel_id"),source,k==Kind.Series?id:"",1,0,Field(o,"plot"),account));}
  }
  return output.Count==0?throw new Exception("Il catalogo Xtream è vuoto."):output;
 }
 public static async Task<List<Entry>> Episodes(Entry series)
 {
  // episodes must be an object whose property names are seasons.
  var info=await Json(series.Provider,"get_series_info",series.SeriesId);if(!info.TryGetProperty("episodes",out var episodes)||episodes.ValueKind!=JsonValueKind.Object)throw new Exception("Episodi non disponibili.");
  var output=new List<Entry>();
  // A missing or zero season is read from the property name, with a minimum of 1. A missing
  // episode number becomes 0.
  foreach(var p in episodes.EnumerateObject())foreach(var o in Rows(p.Value)){var id=Field(o,"id");if(!id.All(char.IsDigit)||id.Length==0)continue;int season=int.TryParse(Field(o,"season"),out var z)?z:0;if(season<=0)int.TryParse(p.Name,out season);int number=int.TryParse(Field(o,"episode_num"),out var n)?n:0;output.Add(new Entry(Util.Id(series.Source+"|episode|"+id),Field(o,"title"),series.Group,Stream(series.Provider,"series",id,Field(o,"container_extension")),Kind.Episode,series.Logo,"",series.Source,series.Id,Math.Max(season,1),number,"",series.Provider));}
  return output.OrderBy(e=>e.Season).ThenBy(e=>e.Episode).ToList();
 }
}
