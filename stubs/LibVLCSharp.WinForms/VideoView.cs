// Stand-in for LibVLCSharp.WinForms.VideoView, whose package is not served here: a Control that hands
// its window to the MediaPlayer once both exist (Hwnd on Windows, the X window elsewhere) and takes
// it back when the player is set to null or the window goes away.
using LibVLCSharp.Shared;
namespace LibVLCSharp.WinForms;
public class VideoView:Control
{
    static readonly bool Windows=Environment.OSVersion.Platform==PlatformID.Win32NT;
    MediaPlayer? player;
    public MediaPlayer? MediaPlayer{get=>player;set{if(player==value)return;Hand(false);player=value;Hand(true);}}
    protected override void OnHandleCreated(EventArgs e){base.OnHandleCreated(e);Hand(true);}
    protected override void OnHandleDestroyed(EventArgs e){Hand(false);base.OnHandleDestroyed(e);}
    void Hand(bool attach){if(player==null||!IsHandleCreated)return;var handle=attach?Handle:IntPtr.Zero;if(Windows)player.Hwnd=handle;else player.XWindow=(uint)handle;}
}
