// Stand-in for Mimerel's update server, https://updates.example, which is the maker's and can't be had
// here. Given a payload file, a version and whether the payload is a setup, it serves /windows.json
// (or /windows-setup.json for a setup) describing that file, with its size and SHA-256 worked out
// from the file at each request, and the file itself, over HTTPS with a certificate from PEM files.
// Run: dotnet run --project stubs/UpdateServer -- --urls https://127.0.0.1:443 --payload <Mimerel.exe> --version 0.1.8 [--setup true] --cert <cert.pem> --key <key.pem>
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

var builder=WebApplication.CreateBuilder(args);
var settings=builder.Configuration;
var payload=Path.GetFullPath(settings["payload"]??throw new ArgumentException("--payload <file> is required"));
var version=settings["version"]??throw new ArgumentException("--version <x.y.z> is required");
var setup=bool.TryParse(settings["setup"],out var isSetup)&&isSetup;
var certificate=X509Certificate2.CreateFromPemFile(settings["cert"]??throw new ArgumentException("--cert <pem> is required"),settings["key"]);
builder.WebHost.ConfigureKestrel(kestrel=>kestrel.ConfigureHttpsDefaults(https=>https.ServerCertificate=certificate));
var app=builder.Build();
var name=Path.GetFileName(payload);

app.MapGet(setup?"/windows-setup.json":"/windows.json",()=>
{
    var bytes=File.ReadAllBytes(payload);
    return Results.Json(new{Version=version,ExeUrl="https://updates.example/"+Uri.EscapeDataString(name),SizeBytes=bytes.LongLength,Sha256=Convert.ToHexString(SHA256.HashData(bytes)),Installer=setup});
});
app.MapGet("/"+name,()=>Results.File(payload,"application/octet-stream"));
app.Run();
