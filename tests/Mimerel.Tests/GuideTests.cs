using System.IO.Compression;
namespace Mimerel.Tests;
public class GuideTests
{
    static readonly DateTimeOffset Hour=new(DateTime.UtcNow.Date.AddHours(DateTime.UtcNow.Hour),TimeSpan.Zero);
    static string T(DateTimeOffset t,int minutes)=>t.ToOffset(TimeSpan.FromMinutes(minutes)).ToString("yyyyMMddHHmmss ")+(minutes<0?"-":"+")+TimeSpan.FromMinutes(Math.Abs(minutes)).ToString("hhmm");
    static string P(string channel,DateTimeOffset start,DateTimeOffset stop,string title,int zone=0)=>$"<programme channel=\"{channel}\" start=\"{T(start,zone)}\" stop=\"{T(stop,zone)}\"><title>{title}</title><desc>Di {title}</desc></programme>";
    static byte[] Xml(params string[] programmes)=>System.Text.Encoding.UTF8.GetBytes("<tv><channel id=\"rai1.it\"><display-name>Rai Uno Café</display-name></channel>"+string.Concat(programmes)+"</tv>");
    static readonly Entry ById=new("1","Altro nome","","http://a",EpgId:"rai1.it"), ByName=new("2","RAI uno café!","","http://b");

    [Fact]
    public void GuideShowsTheCurrentAndNextProgramme()
    {
        var g=XmlGuide.Parse(Xml(P("rai1.it",Hour.AddHours(1),Hour.AddHours(2),"Dopo",-150),P("rai1.it",Hour,Hour.AddHours(1),"Adesso",60)));
        var now=g.Now(ById,Hour.AddMinutes(30))!;
        Assert.Equal(("Adesso","Di Adesso",Hour,Hour.AddHours(1)),(now.Title,now.Detail,now.Start,now.Stop));
        Assert.Equal("Dopo",g.Next(ByName,Hour.AddMinutes(30))!.Title);
        Assert.Equal("Dopo",g.Now(ByName,Hour.AddHours(1))!.Title);
        Assert.Null(g.Now(new Entry("3","Nessuno","","http://c"),Hour));
    }

    [Fact]
    public void GzipGuideIsReadAndOldOrFarProgrammesAreDropped()
    {
        using var packed=new MemoryStream();
        using(var gz=new GZipStream(packed,CompressionLevel.Fastest,true))gz.Write(Xml(P("rai1.it",Hour.AddDays(-3),Hour.AddDays(-2),"Vecchio"),P("rai1.it",Hour,Hour.AddHours(1),"Adesso"),P("rai1.it",Hour.AddDays(8),Hour.AddDays(8).AddHours(1),"Lontano")));
        Assert.Equal("Adesso",Assert.Single(XmlGuide.Parse(packed.ToArray()).Rows["rai1.it"]).Title);
    }

    [Fact]
    public void GuideWithNothingCurrentOrFutureIsRefused()=>Assert.Throws<Exception>(()=>XmlGuide.Parse(Xml(P("rai1.it",Hour.AddDays(-3),Hour.AddDays(-2),"Vecchio"))));
}
