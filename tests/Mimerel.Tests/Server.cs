/*
 * Starts an HttpListener on a loopback port found by briefly binding a TcpListener to port 0. A
 * background loop hands each request to the handler and writes back its status, optional Location
 * and body, and Dispose closes the listener to end the loop.
 */
using System.Net;
using System.Net.Sockets;
namespace Mimerel.Tests;
/// <summary>A loopback HttpListener on a free port that answers each request with the handler's status, Location and body.</summary>
sealed class Server:IDisposable
{
    readonly HttpListener listener=new();
    public readonly string Url;
    public Server(Func<HttpListenerRequest,(int Code,string? Location,byte[] Body)> handler)
    {
        var probe=new TcpListener(IPAddress.Loopback,0);probe.Start();var port=((IPEndPoint)probe.LocalEndpoint).Port;probe.Stop();
        Url=$"http://127.0.0.1:{port}/";listener.Prefixes.Add(Url);listener.Start();
        // Once the listener is closed, GetContextAsync throws and the catch ends the loop, while
        // an exception from the handler only turns that response into a 500.
        _=Task.Run(async()=>{while(listener.IsListening){HttpListenerContext c;try{c=await listener.GetContextAsync();}catch{return;}
            try{var (code,location,body)=handler(c.Request);c.Response.StatusCode=code;if(location!=null)c.Response.RedirectLocation=location;c.Response.ContentLength64=body.Length;await c.Response.OutputStream.WriteAsync(body);}catch{c.Response.StatusCode=500;}c.Response.Close();}});
    }
    public static (int,string?,byte[]) Ok(string text)=>(200,null,System.Text.Encoding.UTF8.GetBytes(text));
    public void Dispose()=>listener.Close();
}
