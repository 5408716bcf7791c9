// Stand-in for an Xtream IPTV provider, which can't be had here: it answers the calls that
// Mimerel's core makes (player_api.php, get.php, xmltv.php and the stream paths) from catalog.json,
// and serves the media file given on its command line for every stream.
// Run: dotnet run --project stubs/XtreamServer -- --urls http://127.0.0.1:8080 --media clip.mp4 [--catalog catalog.json]
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

var app=WebApplication.CreateBuilder(args).Build();
var media=app.Configuration["media"]??throw new ArgumentException("--media <file> is required");
var catalog=JsonSerializer.Deserialize<Catalog>(File.ReadAllText(app.Configuration["catalog"]??Path.Combine(AppContext.BaseDirectory,"catalog.json")))!;
var placeholder=Path.Combine(AppContext.BaseDirectory,"placeholder.png");

bool Allowed(HttpRequest r)=>r.Query["username"]==catalog.Username&&r.Query["password"]==catalog.Password;
string Root(HttpRequest r)=>$"{r.Scheme}://{r.Host}";
string Stream(HttpRequest r,string kind,int id,string ext)=>$"{Root(r)}/{kind}/{Uri.EscapeDataString(catalog.Username)}/{Uri.EscapeDataString(catalog.Password)}/{id}.{ext}";
string Logo(HttpRequest r,string kind,int id)=>$"{Root(r)}/logo/{kind}-{id}.png";
object Categories(Dictionary<string,string> c)=>c.Select(p=>new{category_id=p.Key,category_name=p.Value,parent_id=0});

app.MapGet("/player_api.php",(HttpRequest r)=>
{
    if(!Allowed(r))return Results.Json(new{user_info=new{auth=0}});
    var id=r.Query["series_id"].ToString();
    return r.Query["action"].ToString() switch
    {
        ""=>Results.Json(new{user_info=new{username=catalog.Username,auth=1,status="Active"},server_info=new{url=r.Host.Host,port=r.Host.Port}}),
        "get_live_categories"=>Results.Json(Categories(catalog.LiveCategories)),
        "get_vod_categories"=>Results.Json(Categories(catalog.VodCategories)),
        "get_series_categories"=>Results.Json(Categories(catalog.SeriesCategories)),
        "get_live_streams"=>Results.Json(catalog.Live.Select(c=>new{name=c.Name,stream_type="live",stream_id=c.Id,stream_icon=Logo(r,"live",c.Id),epg_channel_id=c.Epg,category_id=c.Category})),
        "get_vod_streams"=>Results.Json(catalog.Movies.Select(m=>new{name=m.Name,stream_type="movie",stream_id=m.Id,stream_icon=Logo(r,"movie",m.Id),category_id=m.Category,container_extension=m.Extension,plot=m.Plot})),
        "get_series"=>Results.Json(catalog.Series.Select(s=>new{name=s.Name,series_id=s.Id,cover=Logo(r,"series",s.Id),category_id=s.Category,plot=s.Plot})),
        "get_series_info" when catalog.Series.FirstOrDefault(s=>s.Id.ToString()==id) is{} show=>Results.Json(new{info=new{name=show.Name,plot=show.Plot,cover=Logo(r,"series",show.Id)},
            episodes=show.Seasons.ToDictionary(s=>s.Key,s=>s.Value.Select((e,i)=>new{id=e.Id.ToString(),episode_num=i+1,title=e.Title,container_extension=e.Extension,season=int.Parse(s.Key)}))}),
        "get_series_info"=>Results.Json(new{info=new{},episodes=new{}}),
        _=>Results.Json(Array.Empty<object>())
    };
});

app.MapGet("/get.php",(HttpRequest r)=>
{
    if(!Allowed(r))return Results.Unauthorized();
    var m=new StringBuilder("#EXTM3U\n");
    void Add(string name,string id,string logo,string group,string url)=>m.Append($"#EXTINF:-1 tvg-id=\"{id}\" tvg-name=\"{name}\" tvg-logo=\"{logo}\" group-title=\"{group}\",{name}\n{url}\n");
    foreach(var c in catalog.Live)Add(c.Name,c.Epg,Logo(r,"live",c.Id),catalog.LiveCategories.GetValueOrDefault(c.Category,""),Stream(r,"live",c.Id,"ts"));
    foreach(var v in catalog.Movies)Add(v.Name,"",Logo(r,"movie",v.Id),catalog.VodCategories.GetValueOrDefault(v.Category,""),Stream(r,"movie",v.Id,v.Extension));
    foreach(var s in catalog.Series)foreach(var season in s.Seasons)foreach(var(e,i)in season.Value.Select((e,i)=>(e,i)))
        Add($"{s.Name} S{int.Parse(season.Key):00}E{i+1:00}","",Logo(r,"series",s.Id),catalog.SeriesCategories.GetValueOrDefault(s.Category,""),Stream(r,"series",e.Id,e.Extension));
    return Results.Text(m.ToString(),"audio/x-mpegurl",Encoding.UTF8);
});

// An hour a programme for each live channel, from two hours before the current hour to ten after.
app.MapGet("/xmltv.php",(HttpRequest r)=>
{
    if(!Allowed(r))return Results.Unauthorized();
    var now=DateTimeOffset.UtcNow;var hour=new DateTimeOffset(now.Year,now.Month,now.Day,now.Hour,0,0,TimeSpan.Zero);string T(DateTimeOffset t)=>t.ToString("yyyyMMddHHmmss")+" +0000";
    var tv=new XElement("tv",catalog.Live.Select(c=>new XElement("channel",new XAttribute("id",c.Epg),new XElement("display-name",c.Name))),
        catalog.Live.SelectMany(c=>Enumerable.Range(-2,12).Select(h=>new XElement("programme",new XAttribute("channel",c.Epg),new XAttribute("start",T(hour.AddHours(h))),new XAttribute("stop",T(hour.AddHours(h+1))),
            new XElement("title",$"{c.Name} · {hour.AddHours(h).ToLocalTime():HH:mm}"),new XElement("desc",$"In onda su {c.Name} dalle {hour.AddHours(h).ToLocalTime():HH:mm} alle {hour.AddHours(h+1).ToLocalTime():HH:mm}."))))); 
    return Results.Text(new XDocument(tv).ToString(),"application/xml",Encoding.UTF8);
});

app.MapGet("/{kind:regex(^(live|movie|series)$)}/{user}/{password}/{file}",(string kind,string user,string password,string file)=>
{
    if(user!=catalog.Username||password!=catalog.Password)return Results.StatusCode(403);
    var name=Path.GetFileNameWithoutExtension(file);var ext=Path.GetExtension(file).TrimStart('.');
    var known=kind switch
    {
        "live"=>catalog.Live.Any(c=>c.Id.ToString()==name),
        "movie"=>catalog.Movies.Any(m=>m.Id.ToString()==name&&m.Extension==ext),
        _=>catalog.Series.SelectMany(s=>s.Seasons.Values.SelectMany(e=>e)).Any(e=>e.Id.ToString()==name&&e.Extension==ext)
    };
    return known?Results.File(Path.GetFullPath(media),"application/octet-stream",enableRangeProcessing:true):Results.NotFound();
});
app.MapGet("/logo/{name}",()=>Results.File(placeholder,"image/png"));
app.Run();

record Catalog(string Username,string Password,Dictionary<string,string> LiveCategories,Dictionary<string,string> VodCategories,Dictionary<string,string> SeriesCategories,List<Channel> Live,List<Movie> Movies,List<Show> Series);
record Channel(int Id,string Name,string Category,string Epg);
record Movie(int Id,string Name,string Category,string Extension,string Plot);
record Show(int Id,string Name,string Category,string Plot,Dictionary<string,List<Episode>> Seasons);
record Episode(int Id,string Title,string Extension);
