/*
 * Checks Xtream against a local fake provider: building the account URL, importing live, movie and
 * series catalogs, listing episodes, and the guide URL. The fake provider's replies depend on the
 * password and action query values.
 */
namespace Mimerel.Tests;
public class XtreamTests
{
    /// <summary>
    /// Any password other than "p w" gets auth 0. With empty set, the three stream lists return
    /// "[]", so categories still load but no entries exist.
    /// </summary>
    static Server Provider(bool empty=false)=>new(r=>{
        if(r.QueryString["password"]!="p w")return Server.Ok("""{"user_info":{"auth":0}}""");
        // The live list also holds a broken entry (stream_id "x", no category); the expected count
        // of 3 shows it is dropped. Episode seasons are keyed out of order, and some entries lack
        // season or extension.
        return Server.Ok(r.QueryString["action"] switch{
            null=>"""{"user_info":{"auth":1}}""",
            "get_live_categories"=>"""[{"category_id":"1","category_name":"Notizie"}]""",
            "get_vod_categories"=>"""[{"category_id":"2","category_name":"Azione"}]""",
            "get_series_categories"=>"""[{"category_id":"3","category_name":"Drammi"}]""",
            "get_live_streams" when !empty=>"""[{"stream_id":10,"name":"Rai 1","category_id":"1","stream_icon":"http://i/1.png","epg_channel_id":"rai1.it"},{"stream_id":"x","name":"Rotto"}]""",
            "get_vod_streams" when !empty=>"""[{"stream_id":20,"name":"Film","category_id":"2","container_extension":"mkv","plot":"Trama"}]""",
            "get_series" when !empty=>"""[{"series_id":30,"name":"Serie","category_id":"3","cover":"http://i/s.png"}]""",
            "get_series_info" when r.QueryString["series_id"]=="30"=>"""{"episodes":{"2":[{"id":"42","title":"S2E1","season":2,"episode_num":1,"container_extension":"avi"}],"1":[{"id":"41","title":"S1E2","episode_num":"2"},{"id":"40","title":"S1E1","episode_num":"1"}]}}""",
            _=>"[]"});});

    [Fact]
    public async Task ImportReadsTheThreeCatalogsAndOpensEpisodes()
    {
        using var server=Provider();
        var account=Xtream.Account(server.Url,"u","p w");
        // The space in the password is encoded as %20 in the account URL and in every stream URL
        // after it.
        Assert.Equal(server.Url+"player_api.php?username=u&password=p%20w",account);
        var e=await Xtream.Catalog(account,"src");
        Assert.Equal(3,e.Count);
        Assert.Equal(("Rai 1","Notizie",Kind.Channel,server.Url+"live/u/p%20w/10.ts","http://i/1.png","rai1.it"),(e[0].Title,e[0].Group,e[0].Kind,e[0].Url,e[0].Logo,e[0].EpgId));
        Assert.Equal(("Azione",Kind.Movie,server.Url+"movie/u/p%20w/20.mkv","Trama"),(e[1].Group,e[1].Kind,e[1].Url,e[1].Plot));
        Assert.Equal(("Drammi",Kind.Series,"","30","http://i/s.png",account),(e[2].Group,e[2].Kind,e[2].Url,e[2].SeriesId,e[2].Logo,e[2].Provider));
        var episodes=await Xtream.Episodes(e[2]);
        Assert.Equal(["S1E1","S1E2","S2E1"],episodes.Select(x=>x.Title));
        // Episodes come back sorted by season, then episode. Season 1 comes from the key "1",
        // since those entries have no season field. Episode 40 has no extension, so it gets .mp4.
        Assert.Equal((1,1,server.Url+"series/u/p%20w/40.mp4",e[2].Id),(episodes[0].Season,episodes[0].Episode,episodes[0].Url,episodes[0].SeriesId));
        Assert.Equal((2,server.Url+"series/u/p%20w/42.avi"),(episodes[2].Season,episodes[2].Url));
        Assert.Equal(Xtream.GuideUrl(account),server.Url+"xmltv.php?username=u&password=p%20w");
    }

    [Fact]
    public async Task RefusedLoginAndEmptyCatalogFail()
    {
        using var server=Provider(true);
        Assert.Equal("Accesso Xtream non riuscito.",(await Assert.ThrowsAsync<Exception>(()=>Xtream.Catalog(Xtream.Account(server.Url,"u","no"),"s"))).Message);
        Assert.Equal("Il catalogo Xtream è vuoto.",(await Assert.ThrowsAsync<Exception>(()=>Xtream.Catalog(Xtream.Account(server.Url,"u","p w"),"s"))).Message);
        // A non-http scheme throws right away, before any request is made.
        Assert.Throws<Exception>(()=>Xtream.Account("ftp://x","u","p"));
    }
}
