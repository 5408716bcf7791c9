using System.Net;
namespace Mimerel.Core;
/// <summary>
/// Members that .NET Framework 4.8 lacks and the core calls, compiled for net48 only.
/// </summary>
static class Net48
{
    extension(double){public static bool IsFinite(double d)=>!double.IsNaN(d)&&!double.IsInfinity(d);}
    extension(Path){public static bool IsPathFullyQualified(string p)=>Environment.OSVersion.Platform==PlatformID.Win32NT?p.Length>2&&(p[1]==':'&&(p[2]=='\\'||p[2]=='/')&&char.IsLetter(p[0])||p.StartsWith(@"\\")||p.StartsWith("//")):p.StartsWith("/");}
    extension(DecompressionMethods){public static DecompressionMethods All=>DecompressionMethods.GZip|DecompressionMethods.Deflate;}
}
