using Mimerel.Core;
namespace Mimerel.Windows;
/// <summary>
/// The borderless bar over the video in fullscreen: the title (with the current programme for a live
/// channel), pause or resume, tracks, leave fullscreen, volume, and for films and episodes a seek bar
/// with time / length.
/// </summary>
sealed class PlaybackOverlay:Form
{
    readonly Label heading=new(){Dock=DockStyle.Top,Height=40,AutoEllipsis=true,ForeColor=Color.WhiteSmoke},clock=new(){AutoSize=false,Width=150,Height=32,ForeColor=Theme.Muted,TextAlign=ContentAlignment.MiddleRight};
    readonly MimerelButton pause=new(){Text="Pausa",Width=112,Primary=true};
    readonly DarkSlider volume=new(){Width=150,Maximum=100,TickStyle=TickStyle.None,BackColor=Theme.Surface},seek=new(){Dock=DockStyle.Top,Height=34,Maximum=1000,BackColor=Theme.Surface};
    readonly Panel seekRow=new(){Dock=DockStyle.Top,Height=34};
    bool updating,seeking;
    public PlaybackOverlay(Action pauseAction,Action tracks,Action fullscreen,Action<int> volumeAction,Action<double> seekFraction)
    {
        FormBorderStyle=FormBorderStyle.None;ShowInTaskbar=false;StartPosition=FormStartPosition.Manual;BackColor=Theme.Surface;ForeColor=Color.WhiteSmoke;Padding=new Padding(20,12,20,12);Opacity=0.94;Font=new Font("Segoe UI",10F);
        heading.Font=new Font(Font.FontFamily,14,FontStyle.Bold);
        var row=new FlowLayoutPanel{Dock=DockStyle.Top,Height=52,WrapContents=false};
        var tracksButton=new MimerelButton{Text="Qualità",Width=104};var leave=new MimerelButton{Text="Esci da schermo intero",Width=200};
        pause.Click+=(_,_)=>pauseAction();tracksButton.Click+=(_,_)=>tracks();leave.Click+=(_,_)=>fullscreen();
        volume.Margin=new Padding(16,8,3,3);volume.ValueChanged+=(_,_)=>{if(!updating)volumeAction(volume.Value);};
        row.Controls.AddRange(new Control[]{pause,tracksButton,leave,new Label{Text="Volume",AutoSize=true,ForeColor=Theme.Muted,Margin=new Padding(16,14,0,0)},volume});
        seek.MouseDown+=(_,_)=>seeking=true;seek.MouseUp+=(_,_)=>{seekFraction(seek.Value/1000.0);seeking=false;};
        clock.Dock=DockStyle.Right;seekRow.Controls.Add(seek);seekRow.Controls.Add(clock);seek.Dock=DockStyle.Fill;
        Controls.Add(seekRow);Controls.Add(row);Controls.Add(heading);
    }
    public void SetPlayback(Entry? entry,Programme? programme,bool playing,int volumeValue,long time,long length,bool seekable)
    {
        updating=true;
        heading.Text=entry==null?"":entry.Kind==Kind.Channel&&programme!=null?entry.Title+" · "+programme.Title+"  "+programme.Start.ToLocalTime().ToString("HH:mm")+" – "+programme.Stop.ToLocalTime().ToString("HH:mm"):entry.Title;
        pause.Text=playing?"Pausa":"Riprendi";volume.Value=volumeValue;
        seekRow.Visible=entry!=null&&entry.Kind!=Kind.Channel;seek.Enabled=seekable;clock.Text=Util.Time(time/1000.0)+" / "+Util.Time(length/1000.0);
        if(!seeking&&length>0)seek.Value=(int)Math.Clamp(time*1000/length,0,1000);
        updating=false;
    }
}
