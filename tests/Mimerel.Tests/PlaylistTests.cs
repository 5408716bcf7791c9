namespace Mimerel.Tests;
public class PlaylistTests
{
    const string Web="https://tv.example/list.m3u";
    static Playlist.Result Parse(string body,string location=Web)=>Playlist.Parse("#EXTM3U x-tvg-url=\"guide.xml\"\n"+body,"src",location);

    [Fact]
    public void ImportTellsLiveFilmsAndSeriesApart()
    {
        var r=Parse("""
            #EXTINF:-1 tvg-id="rai1.it" tvg-name="Rai, Uno" tvg-logo="https://img/r1.png" group-title="Generali, HD",Rai 1
            http://tv.example/live/u/p/1.ts
            #EXTINF:-1 group-title="Cinema",Il film
            movies/film.mkv
            #EXTINF:-1 group-title="Prime",Show S02E05 Titolo
            http://tv.example/a/5
            #EXTINF:-1 group-title="Prime",Show 2x06
            http://tv.example/a/6
            #EXTINF:-1,Altro
            #EXTGRP:Notizie
            http://tv.example/news
            #EXTINF:-1,Altro
            #EXTGRP:Notizie
            http://tv.example/news
            """);
        var e=r.Entries;
        Assert.Equal("https://tv.example/guide.xml",r.GuideUrl);
        Assert.Equal(("Rai 1","Generali, HD",Kind.Channel,"rai1.it"),(e[0].Title,e[0].Group,e[0].Kind,e[0].EpgId));
        Assert.Equal((Kind.Movie,"https://tv.example/movies/film.mkv"),(e[1].Kind,e[1].Url));
        Assert.Equal((Kind.Episode,2,5),(e[2].Kind,e[2].Season,e[2].Episode));
        Assert.Equal((Kind.Episode,2,6,e[2].SeriesId),(e[3].Kind,e[3].Season,e[3].Episode,e[3].SeriesId));
        Assert.Equal(("Notizie",Kind.Live),(e[4].Group,e[4].Kind));
        Assert.NotEqual(e[4].Id,e[5].Id);
        var show=Assert.Single(e,x=>x.Kind==Kind.Series);
        Assert.Equal(("Show",e[2].SeriesId),(show.Title,show.Id));
    }

    [Fact]
    public void GuideComesFromUrlTvgOrFromAnXtreamLink()
    {
        Assert.Equal("http://g.example/e.xml",Playlist.Parse("#EXTM3U url-tvg=\"http://g.example/e.xml\"\n#EXTINF:-1,A\nhttp://a/1","s",Web).GuideUrl);
        Assert.Equal("http://x.example:8080/xmltv.php?username=u&password=p",Playlist.Parse("#EXTM3U\n#EXTINF:-1,A\nhttp://a/1","s","http://x.example:8080/get.php?username=u&password=p&type=m3u_plus").GuideUrl);
        Assert.Equal("",Playlist.Parse("#EXTM3U\n#EXTINF:-1,A\nhttp://a/1","s",Web).GuideUrl);
    }

    [Fact]
    public void LocalFilesPlayOnlyFromALocalPlaylist()
    {
        var folder=Directory.CreateTempSubdirectory().FullName;
        var local=Playlist.Parse("#EXTM3U\n#EXTINF:-1,Clip\nclip.mp4",  "s",Path.Combine(folder,"list.m3u"));
        Assert.Equal(new Uri(Path.Combine(folder,"clip.mp4")).AbsoluteUri,Assert.Single(local.Entries).Url);
        Assert.Throws<Exception>(()=>Playlist.Parse("#EXTM3U\n#EXTINF:-1,Clip\nfile:///etc/passwd","s",Web));
    }

    [Theory]
    [InlineData("#EXTINF:-1,A\nhttp://a/1")]
    [InlineData("#EXTM3U\n#EXT-X-TARGETDURATION:6\n#EXTINF:6,\nseg1.ts")]
    [InlineData("#EXTM3U\nhttp://a/1\n#EXTINF:-1,A\n")]
    public void RefusesWhatIsNotAChannelList(string text)=>Assert.Throws<Exception>(()=>Playlist.Parse(text,"s",Web));
}
