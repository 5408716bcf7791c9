namespace Mimerel.Tests;
public class NetTests
{
    [Fact]
    public async Task DataReadsFilesAndFollowsRedirects()
    {
        var file=Path.GetTempFileName();File.WriteAllBytes(file,[0xE8,0x20,0x63,0x61,0x66,0xE9]);
        Assert.Equal("è café",await Net.Text(file));
        Assert.Equal("è café",await Net.Text(new Uri(file).AbsoluteUri));
        await Assert.ThrowsAsync<Exception>(()=>Net.Data(file,5));
        using var server=new Server(r=>r.Url!.AbsolutePath switch{"/a"=>(302,"b",[]),"/b"=>Server.Ok("città"),"/file"=>(302,new Uri(file).AbsoluteUri,[]),"/loop"=>(302,"/loop",[]),_=>(404,null,[])});
        Assert.Equal("città",await Net.Text(server.Url+"a"));
        await Assert.ThrowsAsync<Exception>(()=>Net.Data(server.Url+"b",3));
        foreach(var refused in new[]{"file","loop","missing"})await Assert.ThrowsAsync<Exception>(()=>Net.Data(server.Url+refused));
        await Assert.ThrowsAsync<Exception>(()=>Net.Data("ftp://x/y"));
    }
}
