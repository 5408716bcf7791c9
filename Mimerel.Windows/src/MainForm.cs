/*
 * Builds and runs the main window of a player for live channels, films and series loaded from M3U
 * playlists or Xtream accounts, with an XMLTV programme guide. Sidebar buttons call Choose, which
 * sets the section and filters and then calls Render. Render filters the Store's entries through
 * VisibleEntries and fills either the channel grid, with its guide panel, or the poster cards.
 * Clicks lead to Play, which builds a libvlc Media for the shared MediaPlayer. A 400 ms timer then
 * drives TickPlayer for status text, periodic progress saving, stall recovery and the fullscreen
 * overlay. The Sources dialog imports playlists, accounts or a guide into the Store and re-renders
 * through Choose or Render.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using LibVLCSharp.Shared;
using LibVLCSharp.WinForms;
using Mimerel.Core;
namespace Mimerel.Windows;
public sealed partial class MainForm : Form {
    /// <summary>
    /// Dark palette shared by the window's own painting: Orange marks the playing channel, the Play
    /// button and a favourite heart, while Surface and Base are the panel backgrounds.
    /// </summary>
    static readonly Color Orange=Color.FromArgb(255,121,46), Base=Color.FromArgb(17,18,23), Surface=Color.FromArgb(26,27,33), Muted=Color.FromArgb(164,166,178), Border=Color.FromArgb(43,44,53);
    readonly Store store=new();
    /// <summary>
    /// Standard VLC switches: no title or on-screen display over the video, no snapshot preview,
    /// and any available hardware decoder.
    /// </summary>
    readonly LibVLC vlc=new("--no-video-title-show","--no-osd","--no-snapshot-preview","--avcodec-hw=any");
    readonly MediaPlayer player;
    readonly VideoView video;
    readonly ContextMenuStrip tracksMenu; readonly Panel catalogHero=new(){Height=140,Dock=DockStyle.Top,BackColor=Surface}; readonly Label catalogHeroText=new(){Dock=DockStyle.Fill,Padding=new Padding(16),ForeColor=Color.WhiteSmoke,AutoEllipsis=true}; readonly PictureBox catalogHeroImage=new(){Dock=DockStyle.Right,Width=180,SizeMode=PictureBoxSizeMode.Zoom};
    readonly Panel sidebar=new(),railSpace=new(){Dock=DockStyle.Left,Width=76},browser=new(),stage=new(),playerPanel=new(),videoArea=new(),playerHeader=new(),controls=new(),epgPanel=new();
    readonly SplitContainer split=new();
    readonly DataGridView channels=new(); readonly FlowLayoutPanel posters=new();
    readonly FlowLayoutPanel actions=new(); readonly TextBox search=new(); readonly CategoryPicker groups=new(); readonly Label browserTitle=new();
    readonly Label status=new(),title=new(),details=new(),resolution=new(),timeline=new(); readonly Panel guideDetailHost=new(); readonly TextBox guideDetail=new(){Multiline=true,ReadOnly=true,BorderStyle=BorderStyle.None,ScrollBars=ScrollBars.Vertical,WordWrap=true};
    readonly DarkSlider seek=new(),volume=new(); readonly Button pause,fullscreen,jumpBack,jumpForward;
    readonly PlaybackOverlay overlay;
    readonly IMessageFilter playerKeys;
    readonly System.Windows.Forms.Timer timer=new(){Interval=400};
    /// <summary>
    /// Logo and cover cache keyed by URL, the URLs already requested, and a gate that lets at most
    /// four downloads run at once.
    /// </summary>
    readonly Dictionary<string,Image> images=new(); readonly HashSet<string> fetching=new(); readonly SemaphoreSlim imageGate=new(4);
    /// <summary>
    /// posterLimit grows in steps of 120 through "Mostra altri". anchor is the guide time that the
    /// channel grid and ShowGuide look up, which is not necessarily the present.
    /// </summary>
    int posterLimit=120; Entry? current; Kind section=Kind.Channel; bool resumeOnly,favourites,busy,closing,seeking,full; DateTimeOffset anchor=DateTimeOffset.Now; DateTime lastSave=DateTime.MinValue,lastMovement=DateTime.Now; Point lastMouse; FormBorderStyle oldBorder; FormWindowState oldState; Rectangle oldBounds; string? selectedSeries; CancellationTokenSource imagesCancel=new();
    /// <summary>
    /// Live-stream watchdog state: recoveries counts automatic restarts since the user last chose
    /// the channel, and lastTime and lastAdvance record when the playback clock last moved forward.
    /// </summary>
    int recoveries;DateTime lastAdvance=DateTime.Now;long lastTime=-1;
    /// <summary>
    /// renderingChannels stops SelectionChanged from redrawing the guide while Render rebuilds the
    /// rows. volumePending means the slider's level has not yet reached the new media's audio
    /// output.
    /// </summary>
    bool renderingChannels,volumePending;
    float DpiScale=>DeviceDpi/96.0F;
    /// <summary>
    /// Converts a 96-DPI design size to device pixels, e.g. at 120 DPI the scale is 1.25, so D(108)
    /// rounds 135 to 135.
    /// </summary>
    int D(float value)=>(int)Math.Round(value*DpiScale);
    public MainForm(){tracksMenu=new(){BackColor=Surface,ForeColor=Color.White,Renderer=new ToolStripProfessionalRenderer(new DarkColors())};Theme.Window(this);
        Text="Mimerel";BackColor=Base;ForeColor=Color.WhiteSmoke;Font=new Font("Segoe UI",10F);MinimumSize=new Size(1120,740);Size=new Size(1420,900);StartPosition=FormStartPosition.CenterScreen;KeyPreview=true;
        AutoScaleMode=AutoScaleMode.Dpi;
        player=new MediaPlayer(vlc){EnableHardwareDecoding=true};video=new VideoView{Dock=DockStyle.Fill,BackColor=Color.Black,MediaPlayer=player};
        player.EnableKeyInput=false;player.EnableMouseInput=false;
        // railSpace permanently reserves the collapsed rail's 76 px on the left, while the sidebar
        // itself is not docked. The sidebar can then widen to 212 px over the content without
        // moving the layout.
        Controls.Add(railSpace);
        sidebar.Dock=DockStyle.None;sidebar.Width=76;sidebar.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Bottom;sidebar.Height=ClientSize.Height;sidebar.BackColor=Surface;sidebar.Padding=new Padding(14);Controls.Add(sidebar);
        // The logo is copied into a new Bitmap because a GDI+ image made by Image.FromStream needs
        // its stream kept open, and both the stream and the image are disposed here.
        using(var stream=typeof(MainForm).Assembly.GetManifestResourceStream("Mimerel.Logo")!)
        using(var img=Image.FromStream(stream))sidebar.Controls.Add(new PictureBox{Location=new Point(14,10),Size=new Size(184,104),SizeMode=PictureBoxSizeMode.Zoom,Image=new Bitmap(img),BackColor=Surface,AccessibleName="Mimerel"});
        // Nav buttons are stacked 60 px apart from y=128, giving 128, 188, 248 and 308. "Riprendi"
        // opens the film section restricted to entries with a saved position.
        var y=128;Nav("Canali",()=>Choose(Kind.Channel),ref y);Nav("Film",()=>Choose(Kind.Movie), ref y);Nav("Serie TV",()=>Choose(Kind.Series), ref y);Nav("Riprendi",()=>Choose(Kind.Movie,true),ref y);
        var sources=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=240,FlowDirection=FlowDirection.TopDown,WrapContents=false};
        sidebar.Controls.Add(sources);sources.Controls.Add(Button("Sorgenti e guida",Sources,false,174));sources.Controls.Add(Button("Importa playlist",Sources,true,174));sources.Controls.Add(Button("Aggiornamenti",async()=>await WindowsUpdater.Check(this,Close,true),false,174));sources.Controls.Add(TextLabel("0.1.7 · Windows",9));
        // Both panes need at least 440 px. SetInitialSplit later moves the splitter to a
        // DPI-scaled position inside those limits.
        split.Size=new(1100,720);split.SplitterDistance=490;split.Dock=DockStyle.Fill;split.BackColor=Border;split.SplitterWidth=2;split.Panel1MinSize=440;split.Panel2MinSize=440;Controls.Add(split);split.BringToFront();
        split.Panel1.Controls.Add(browser);split.Panel2.Controls.Add(playerPanel);browser.Dock=playerPanel.Dock=DockStyle.Fill;browser.BackColor=playerPanel.BackColor=Base;
        var top=new TableLayoutPanel{Dock=DockStyle.Top,Height=194,Padding=new Padding(18),ColumnCount=1,RowCount=3};browser.Controls.Add(top);
        browserTitle.Text="TV in diretta";browserTitle.Font=new Font(Font.FontFamily,18,FontStyle.Bold);browserTitle.Dock=DockStyle.Fill;top.RowStyles.Add(new RowStyle(SizeType.Percent,48));top.RowStyles.Add(new RowStyle(SizeType.Percent,46));top.RowStyles.Add(new RowStyle(SizeType.Percent,60));top.Controls.Add(browserTitle);
        // Typing restarts the poster paging at 120 before each re-render, so a new search starts
        // from the first page.
        search.PlaceholderText="Cerca nella raccolta";search.BackColor=Surface;search.ForeColor=Color.WhiteSmoke;search.BorderStyle=BorderStyle.FixedSingle;search.Dock=DockStyle.Fill;search.TextChanged+=(_,_)=>{posterLimit=120;Render();};top.Controls.Add(new FieldHost(search){Dock=DockStyle.Fill});
        var filters=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};top.Controls.Add(filters);
        groups.Width=220;groups.SelectedIndexChanged+=(_,_)=>Render();filters.Controls.Add(groups);filters.Controls.Add(Button("♥ Preferiti",()=>{favourites=!favourites;Render();},false,110));
        var content=new Panel{Dock=DockStyle.Fill};browser.Controls.Add(content);content.BringToFront();
        var epgHeader=new FlowLayoutPanel{Dock=DockStyle.Top,Height=68,Padding=new Padding(8),WrapContents=false};content.Controls.Add(epgHeader);
        // The arrows move the guide time in 30-minute steps and "Ora" resets it to now. The grid's
        // programme text and the detail panel follow anchor, not the clock.
        epgHeader.Controls.Add(Button("‹",()=>{anchor=anchor.AddMinutes(-30);Render();},false,44));epgHeader.Controls.Add(Button("Ora",()=>{anchor=DateTimeOffset.Now;Render();},false,60));epgHeader.Controls.Add(Button("›",()=>{anchor=anchor.AddMinutes(30);Render();},false,44));
        timeline.AutoSize=true;timeline.ForeColor=Muted;timeline.Margin=new Padding(8,14,0,0);epgHeader.Controls.Add(timeline);
        // Most of these appearance settings are overridden cell by cell, because PaintChannel
        // paints every cell itself.
        channels.Dock=DockStyle.Fill;channels.BackgroundColor=Base;channels.BorderStyle=BorderStyle.None;channels.RowHeadersVisible=false;channels.ColumnHeadersVisible=false;channels.AllowUserToAddRows=channels.AllowUserToDeleteRows=channels.AllowUserToResizeRows=false;channels.ReadOnly=true;channels.MultiSelect=false;channels.SelectionMode=DataGridViewSelectionMode.FullRowSelect;channels.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill;channels.RowTemplate.Height=128;channels.DefaultCellStyle.BackColor=Surface;channels.DefaultCellStyle.ForeColor=Color.WhiteSmoke;channels.DefaultCellStyle.SelectionBackColor=Theme.Chosen;channels.DefaultCellStyle.SelectionForeColor=Color.White;channels.CellBorderStyle=DataGridViewCellBorderStyle.None;channels.GridColor=Base;
        channels.Columns.Add(new DataGridViewImageColumn{Name="Logo",Width=100,AutoSizeMode=DataGridViewAutoSizeColumnMode.None,ImageLayout=DataGridViewImageCellLayout.Zoom});
        channels.Columns.Add("Name","Canale");
        // Play, Info and favourite columns share one width. Their cells are drawn as round buttons
        // in PaintChannel, so the text given here only serves as cell values.
        foreach(var action in new[]{("Play","▶"),("Info","i"),("Fav","♡")})channels.Columns.Add(new DataGridViewButtonColumn{Name=action.Item1,Text=action.Item2,UseColumnTextForButtonValue=false,Width=48,AutoSizeMode=DataGridViewAutoSizeColumnMode.None,FlatStyle=FlatStyle.Flat});
        // Moving the selection by keyboard or mouse previews the guide for that channel. It is
        // skipped while Render is rebuilding the rows.
        channels.SelectionChanged+=(_,_)=>{if(!renderingChannels&&channels.CurrentRow?.Tag is Entry preview)ShowGuide(preview);};
        channels.CellPainting+=PaintChannel;channels.CellClick+=ChannelClick;channels.KeyDown+=(_,e)=>{if(e.KeyCode==Keys.Enter&&channels.CurrentRow?.Tag is Entry entry){Play(entry);e.Handled=true;}};content.Controls.Add(channels);channels.BringToFront();
        posters.Dock=DockStyle.Fill;posters.AutoScroll=true;posters.Padding=new Padding(12);posters.BackColor=Base;content.Controls.Add(posters);posters.BringToFront();
        // Z-order decides docking. With posters in front of catalogHero, the hero takes the top
        // 140 px and the poster grid fills the rest of the content panel.
        content.Controls.Add(catalogHero);catalogHero.BringToFront();posters.BringToFront();
        catalogHero.Controls.Add(catalogHeroText);catalogHero.Controls.Add(catalogHeroImage);
        catalogHeroText.Font=new Font(Font.FontFamily,14,FontStyle.Bold);
        guideDetailHost.Dock=DockStyle.Bottom;
        guideDetailHost.Height=180;
        guideDetailHost.Padding=new Padding(16);
        guideDetailHost.BackColor=Surface;
        guideDetail.Dock=DockStyle.Fill;
        guideDetailHost.Controls.Add(guideDetail);
        guideDetail.BackColor=Surface;
        guideDetail.Padding=new Padding(16);
        guideDetail.ForeColor=Color.WhiteSmoke;
        guideDetail.Font=new Font("Segoe UI",11);
        // The guide detail box docks at the bottom of the whole browser, under both the channel
        // grid and its time-navigation header.
        browser.Controls.Add(guideDetailHost);
        guideDetailHost.BringToFront();
        guideDetailHost.Visible=false;
        // Bringing content to the front last makes it the fill control, docked after the title
        // block at the top and the guide panel at the bottom.
        content.BringToFront();
        playerHeader.Dock=DockStyle.Top;playerHeader.Height=68;playerHeader.Padding=new Padding(12);playerPanel.Controls.Add(playerHeader);
        fullscreen=Button("⛶  Schermo intero",ToggleFull,false,170);fullscreen.Dock=DockStyle.Right;playerHeader.Controls.Add(fullscreen);
        resolution.Dock=DockStyle.Fill;resolution.ForeColor=Orange;resolution.Text="PLAYER";resolution.TextAlign=ContentAlignment.MiddleLeft;playerHeader.Controls.Add(resolution);
        controls.Dock=DockStyle.Bottom;controls.Height=320;controls.Padding=new Padding(18);controls.BackColor=Base;playerPanel.Controls.Add(controls);
        title.Dock=DockStyle.Top;title.Height=45;title.Font=new Font(Font.FontFamily,18,FontStyle.Bold);title.AutoEllipsis=true;title.Text="Scegli cosa guardare";controls.Controls.Add(title);
        status.Dock=DockStyle.Top;status.Height=26;status.ForeColor=Muted;controls.Controls.Add(status);status.BringToFront();
        seek.Dock=DockStyle.Top;seek.Height=38;seek.Maximum=1000;seek.BackColor=Base;
        seek.MouseDown+=(_,_)=>seeking=true;
        // The seek slider works in thousandths of the length and applies only on release, e.g.
        // value 250 on a 3,600,000 ms film sets Time to 900,000 ms. Non-seekable or zero-length
        // media ignore it.
        seek.MouseUp+=(_,_)=>{if(player.IsSeekable&&player.Length>0)player.Time=(long)(seek.Value/1000.0*player.Length);seeking=false;};
        controls.Controls.Add(seek);
        seek.BringToFront();
        actions.Dock=DockStyle.Top;actions.Height=116;actions.WrapContents=true;controls.Controls.Add(actions);
        actions.BringToFront();
        // SetPause(player.IsPlaying) pauses a playing stream and resumes a paused one. The flow
        // break after Stop puts the track menu and volume slider on a second row.
        jumpBack=Button("−10 s",()=>Jump(-10),false,64);actions.Controls.Add(jumpBack);pause=Button("Riprendi",()=>player.SetPause(player.IsPlaying),true,112);actions.Controls.Add(pause);jumpForward=Button("+30 s",()=>Jump(30),false,64);actions.Controls.Add(jumpForward);actions.Controls.Add(Button("Stop",Stop,false,72));actions.SetFlowBreak(actions.Controls[^1],true);
        // The saved volume is clamped into 0–100 before it reaches the slider. Each change is
        // written to both the player and the stored state.
        actions.Controls.Add(Button("Qualità",Tracks,false,104));volume.Width=150;volume.Maximum=100;volume.TickStyle=TickStyle.None;volume.BackColor=Base;volume.Value=Math.Clamp(store.State.Volume,0,100);volume.ValueChanged+=(_,_)=>{player.Volume=volume.Value;store.State.Volume=volume.Value;};actions.Controls.Add(volume);
        details.Dock=DockStyle.Fill;details.ForeColor=Muted;details.AutoEllipsis=true;controls.Controls.Add(details);
        details.BringToFront();
        videoArea.Dock=DockStyle.Fill;videoArea.BackColor=Color.Black;videoArea.Controls.Add(video);playerPanel.Controls.Add(videoArea);
        videoArea.BringToFront();
        video.DoubleClick+=(_,_)=>ToggleFull();
        stage.Dock=DockStyle.Fill;stage.BackColor=Color.Black;
        status.Text="Importa una playlist o accedi con Xtream.";
        // The fullscreen overlay gets the same actions as the window's controls. Its seek callback
        // takes a fraction from 0 to 1 of the media length.
        overlay=new PlaybackOverlay(()=>player.SetPause(player.IsPlaying),Tracks,ToggleFull,n=>volume.Value=n,f=>{if(player.IsSeekable&&player.Length>0)player.Time=(long)(f*player.Length);});
        // The message filter hands key presses to KeysPressed before the focused control sees
        // them. A key counts as consumed only when KeysPressed sets Handled.
        playerKeys=new PlayerKeyFilter(this,key=>{var e=new KeyEventArgs(key);KeysPressed(this,e);return e.Handled;});
        Application.AddMessageFilter(playerKeys);
        // In windowed mode the control area is kept between 310 and 350 px, or a third of the
        // player pane when that falls between them. In fullscreen only the overlay is
        // repositioned.
        Resize+=(_,_)=>{if(full)PositionOverlay();if(!full)controls.Height=Math.Max(310,Math.Min(350,playerPanel.Height/3));};
        KeyDown+=KeysPressed;
        // On closing, progress and state are saved before the player stops, so player.Time still
        // holds the position. The libvlc objects and cached images are released only once the form
        // has closed.
        FormClosing+=(_,_)=>{overlay.Close();closing=true;SaveProgress();store.Save();timer.Stop();imagesCancel.Cancel();player.Stop();};FormClosed+=(_,_)=>{tracksMenu.Dispose();Application.RemoveMessageFilter(playerKeys);video.MediaPlayer=null;player.Dispose();vlc.Dispose();foreach(var image in images.Values)image.Dispose();};
        // libvlc raises these events off the UI thread, so they go through UI. A film or episode
        // that ends is saved as finished, while a live channel that ends is restarted by Recover.
        player.EndReached+=(_,_)=>UI(()=>{if(current?.Kind!=Kind.Channel){SaveProgress(true);status.Text="Riproduzione terminata";}else Recover();});player.EncounteredError+=(_,_)=>UI(()=>status.Text="Il video non è disponibile. Riprova il canale.");
        // libvlc makes the audio output of new media after Play has returned. The output reports its
        // level just before the player hands it out, so from that report ApplyVolume is tried every
        // 10 ms for up to half a second.
        player.VolumeChanged+=(_,e)=>{if(e.Volume>=0)UI(async()=>{for(var i=0;!ApplyVolume()&&i<50;i++)await Task.Delay(10);});};
        // Every 400 ms the player state is refreshed and, outside fullscreen, the rail expands
        // while the pointer is over it or it holds keyboard focus.
        timer.Tick+=(_,_)=>{TickPlayer();if(!full){var pointerInside=sidebar.RectangleToScreen(sidebar.ClientRectangle).Contains(Cursor.Position)||sidebar.ContainsFocus;SetRail(pointerInside);}};
        SetRail(false);sidebar.BringToFront();timer.Start();
        DpiChanged+=(_,_)=>{ApplyChannelMetrics();SetInitialSplit();};
        // On first show the DPI-dependent sizes are applied and the channel list opens, and an
        // update check starts without being awaited. A configured guide is downloaded quietly when
        // it has never been fetched or is over six hours old.
        Shown+=async(_,_)=>{ApplyChannelMetrics();SetInitialSplit();Choose(Kind.Channel);WindowsUpdater.Clean();_=WindowsUpdater.Check(this,Close,false);if(store.State.GuideUrl.Length>0&&DateTimeOffset.Now-(store.State.GuideUpdated??DateTimeOffset.MinValue)>TimeSpan.FromHours(6))await UpdateGuide(true);};
    }
    /// <summary>
    /// Runs the action on the UI thread through BeginInvoke. Once the form is closing, disposed or
    /// has no handle yet, the action is dropped.
    /// </summary>
    void UI(Action action){if(!IsDisposed&&!closing&&IsHandleCreated)BeginInvoke(action);}
    static Label TextLabel(string text,int size,FontStyle style=FontStyle.Regular)=>new(){Text=text,AutoSize=false,ForeColor=Color.WhiteSmoke,Font=new Font("Segoe UI",size,style)};
    Button Button(string text,Action action,bool primary=false,int width=174){var button=new MimerelButton{Text=text,Width=width,Primary=primary,AccessibleName=text};button.Click+=(_,_)=>action();return button;}
    /// <summary>
    /// The full label is kept in Tag because SetRail replaces the button text with a glyph when the
    /// rail collapses.
    /// </summary>
    void Nav(string text,Action action,ref int y){var button=Button(text,action,false,174);button.Location=new Point(14,y);button.TextAlign=ContentAlignment.MiddleLeft;button.Tag=text;sidebar.Controls.Add(button);y+=60;}
    void SetRail(bool expanded)
    {
        sidebar.Width=expanded?212:76;
        sidebar.Height=ClientSize.Height;
        // Only direct children are visited: the four nav buttons, the logo and the sources panel.
        // The buttons inside the sources panel are hidden with it rather than shrunk.
        foreach(var control in sidebar.Controls.Cast<Control>())
        {
            if(control is PictureBox)control.Visible=expanded;
            if(control is MimerelButton button)
            {
                var label=button.Tag as string??button.Text;
                button.Width=expanded?184:48;
                // Collapsed buttons show a glyph. Any label other than the first three gets "↶",
                // which covers "Riprendi". AccessibleName keeps the full label either way.
                button.Text=expanded?label:label=="Canali"?"▣":label=="Film"?"▤":label=="Serie TV"?"▥":"↶";
                button.AccessibleName=label;
            }
            if(control is FlowLayoutPanel)control.Visible=expanded;
        }
        sidebar.BringToFront();
    }
    /// <summary>
    /// Clearing the search box and resetting the category picker can each fire their own Render,
    /// and the final Render covers the case where neither value changed. Categories keep their
    /// first-seen order, and an empty group is listed as "Senza categoria".
    /// </summary>
    void Choose(Kind kind,bool resume=false){posterLimit=120;section=kind;resumeOnly=resume;selectedSeries=null;favourites=false;search.Text="";foreach(var b in sidebar.Controls.OfType<MimerelButton>()){var label=b.Tag as string??b.Text;b.Selected=label==(resume?"Riprendi":kind==Kind.Movie?"Film":kind==Kind.Channel?"Canali":"Serie TV");}browserTitle.Text=resume?"Riprendi la visione":kind==Kind.Movie?"Film":kind==Kind.Channel?"TV in diretta":"Serie TV";var categories=store.State.Entries.Where(e=>e.Kind==section).Select(e=>e.Group.Length==0?"Senza categoria":e.Group).Distinct().ToArray();groups.Items.Clear();groups.Items.Add("Tutte");groups.Items.AddRange(categories);groups.SelectedIndex=0;Render();}
    /// <summary>
    /// Has three modes: a series drill-down listing that series' episodes, resume listing films and
    /// episodes with a saved position above zero, or the current section. The category filter
    /// applies only in the plain section mode. Title search ignores case in the current culture,
    /// and "Preferiti" keeps only favourite ids.
    /// </summary>
    IEnumerable<Entry> VisibleEntries(){var text=search.Text.Trim();var group=groups.SelectedItem as string??"Tutte";return store.State.Entries.Where(e=>selectedSeries!=null?e.Kind==Kind.Episode&&e.SeriesId==selectedSeries:resumeOnly?(e.Kind is Kind.Movie or Kind.Episode&&store.State.Marks.GetValueOrDefault(e.Id)?.Position>0):e.Kind==section).Where(e=>selectedSeries!=null||resumeOnly||group=="Tutte"||(e.Group.Length==0?"Senza categoria":e.Group)==group).Where(e=>text.Length==0||e.Title.Contains(text,StringComparison.CurrentCultureIgnoreCase)).Where(e=>!favourites||store.State.Favourites.Contains(e.Id));}
    void SetInitialSplit()
    {
        var minimum=split.Panel1MinSize;
        // The largest splitter distance that still leaves the right pane its minimum. When the
        // window is too narrow for both minimums the splitter is left as it is.
        var maximum=split.Width-split.SplitterWidth-split.Panel2MinSize;
        if(maximum<minimum)return;
        // Example: at 144 DPI the target is 735 px, and in a 1300 px split the maximum is
        // 1300−2−440 = 858, so 735 is used.
        split.SplitterDistance=Math.Clamp((int)Math.Round(490*DeviceDpi/96F),minimum,maximum);
    }
    void ApplyChannelMetrics()
    {
        channels.RowTemplate.Height=D(108);
        channels.Columns[0].Width=D(100);
        for(var index=2;index<=4;index++)channels.Columns[index].Width=D(48);
        // RowTemplate affects only rows added later, so existing rows are resized by hand.
        foreach(DataGridViewRow row in channels.Rows)row.Height=channels.RowTemplate.Height;
        guideDetailHost.Height=D(144);
        channels.Invalidate();
    }
    /// <summary>
    /// The channel grid is rebuilt from scratch on each render, but the selected channel id and the
    /// top visible row are restored afterwards so the list does not jump. Logos not yet cached
    /// start downloading and repaint the grid when they arrive. The guide panel then shows the
    /// current row's schedule or is cleared and hidden.
    /// </summary>
    void Render(){if(closing)return;var epg=section==Kind.Channel&&!resumeOnly;channels.Visible=epg;posters.Visible=!epg;catalogHero.Visible=!epg;guideDetailHost.Visible=epg&&guideDetail.Text.Length>0;timeline.Text=anchor.ToLocalTime().ToString("ddd d MMM · HH:mm",CultureInfo.CurrentCulture);var entries=VisibleEntries().ToList();if(epg){var selected=(channels.CurrentRow?.Tag as Entry)?.Id;var topRow=channels.FirstDisplayedScrollingRowIndex;renderingChannels=true;try{channels.Rows.Clear();foreach(var entry in entries){var row=channels.Rows.Add(images.GetValueOrDefault(entry.Logo),entry.Title,"▶","Info",store.State.Favourites.Contains(entry.Id)?"♥":"♡");channels.Rows[row].Tag=entry;channels.Rows[row].Cells[2].ToolTipText="Guarda il canale";channels.Rows[row].Cells[3].ToolTipText="Programma e guida TV";channels.Rows[row].Cells[4].ToolTipText="Aggiungi o rimuovi dai preferiti";LoadImage(entry.Logo,()=>{if(!closing)channels.Invalidate();});}var selectedIndex=entries.FindIndex(e=>e.Id==selected);if(selectedIndex>=0)channels.CurrentCell=channels.Rows[selectedIndex].Cells[1];if(topRow>=0&&channels.Rows.Count>0)channels.FirstDisplayedScrollingRowIndex=Math.Min(topRow,channels.Rows.Count-1);}finally{renderingChannels=false;}if(channels.CurrentRow?.Tag is Entry preview)ShowGuide(preview);else{guideDetail.Clear();guideDetailHost.Visible=false;}}else RenderPosters(entries);}
    void ShowGuide(Entry entry)
    {
        // Both lookups use the browsing time anchor, so stepping the guide forward shows what airs
        // then rather than now.
        var now=store.Guide.Now(entry,anchor);
        var next=store.Guide.Next(entry,anchor);
        guideDetail.Text=entry.Title+Environment.NewLine+(now==null?"Guida non disponibile per questo orario.":((now.Title+Environment.NewLine+
            now.Start.ToLocalTime().ToString("HH:mm")+" – "+now.Stop.ToLocalTime().ToString("HH:mm")+
            Environment.NewLine+now.Detail)))+(next==null?"":(Environment.NewLine+Environment.NewLine+
            "A seguire · "+next.Start.ToLocalTime().ToString("HH:mm")+" – "+next.Stop.ToLocalTime().ToString("HH:mm")+Environment.NewLine+next.Title));
        // Moving the caret to the start scrolls the read-only box back to the top for each new
        // channel.
        guideDetail.SelectionStart=0;
        guideDetail.ScrollToCaret();
        // Previews can arrive while a poster section is showing, so the panel becomes visible only
        // in the live-channel view.
        guideDetailHost.Visible=section==Kind.Channel&&!resumeOnly;
    }
    void PaintChannel(object? sender,DataGridViewCellPaintingEventArgs args)
    {
        // Rows without an Entry tag are left to default painting. Every handled branch sets
        // Handled so the grid draws nothing over the custom content.
        if(args.RowIndex<0||channels.Rows[args.RowIndex].Tag is not Entry entry)return;
        var graphics=args.Graphics!;
        args.PaintBackground(args.ClipBounds,true);
        if(args.ColumnIndex==0)
        {
            if(images.TryGetValue(entry.Logo,out var logo))
            {
                // The logo is fitted inside the inset cell keeping its aspect ratio and centred.
                // E.g. a 100×108 cell at 96 DPI becomes 84×80, and a 320×180 logo scales by 0.2625
                // to 84×47.25, placed about 16 px down.
                var target=args.CellBounds;target.Inflate(-D(8),-D(14));
                var scale=Math.Min((float)target.Width/logo.Width,(float)target.Height/logo.Height);
                var size=new SizeF(logo.Width*scale,logo.Height*scale);
                graphics.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(logo,new RectangleF(target.X+(target.Width-size.Width)/2F,target.Y+(target.Height-size.Height)/2F,size.Width,size.Height));
            }
            args.Handled=true;
            return;
        }
        if(args.ColumnIndex is>=2 and<=4)
        {
            var cell=args.CellBounds;
            var diameter=Math.Min(D(40),cell.Width-D(6));var bounds=new Rectangle(cell.X+(cell.Width-diameter)/2,cell.Y+(cell.Height-diameter)/2,diameter,diameter);
            // The Play column gets a warm fill, and the glyph is orange for Play and for a
            // favourite heart, otherwise white. The path, brush and pen are disposed at the end of
            // the branch.
            graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;var favourite=store.State.Favourites.Contains(entry.Id);using var path=Theme.Round(bounds,D(10));using var background=new SolidBrush(args.ColumnIndex==2?Color.FromArgb(69,42,28):Surface);graphics.FillPath(background,path);using var pen=new Pen(Theme.Border,DpiScale);graphics.DrawPath(pen,path);Theme.ActionGlyph(graphics,bounds,args.ColumnIndex,args.ColumnIndex==2||(args.ColumnIndex==4&&favourite)?Orange:Color.WhiteSmoke,favourite);args.Handled=true;
            return;
        }
        if(args.ColumnIndex!=1)return;
        var rect=args.CellBounds;rect.Inflate(-D(8),-D(10));
        using var bold=new Font(Font.FontFamily,12,FontStyle.Bold);
        using var regular=new Font(Font.FontFamily,10,FontStyle.Regular);
        var titleHeight=bold.Height+D(4);
        var programHeight=regular.Height+D(2);
        var flags=TextFormatFlags.Left|TextFormatFlags.Top|TextFormatFlags.NoPadding|TextFormatFlags.NoPrefix;
        // The playing channel's name is drawn in orange. Play invalidates the grid so the
        // highlight moves when playback switches.
        TextRenderer.DrawText(graphics,entry.Title,bold,new Rectangle(rect.X,rect.Y,rect.Width,titleHeight),current?.Id==entry.Id?Orange:Color.WhiteSmoke,flags|TextFormatFlags.SingleLine|TextFormatFlags.EndEllipsis);
        var program=store.Guide.Now(entry,anchor);
        // The programme title takes whatever height is left between the name line and the time
        // line, but never less than one line of text.
        var programBounds=new Rectangle(rect.X,rect.Y+titleHeight+D(5),rect.Width,Math.Max(regular.Height,rect.Height-titleHeight-programHeight-D(8)));
        TextRenderer.DrawText(graphics,program?.Title??"Guida non disponibile",regular,programBounds,Muted,flags|TextFormatFlags.WordBreak|TextFormatFlags.EndEllipsis);
        if(program!=null)TextRenderer.DrawText(graphics,$"{program.Start.ToLocalTime():HH:mm} – {program.Stop.ToLocalTime():HH:mm}",regular,new Rectangle(rect.X,rect.Bottom-programHeight,rect.Width,programHeight),Orange,flags|TextFormatFlags.SingleLine);
        args.Handled=true;
    }
    void ChannelClick(object? sender,DataGridViewCellEventArgs args)
    {
        // Every click previews the guide first. The favourite column toggles membership, the Info
        // column does nothing more, and any other cell, logo and name included, starts the
        // channel.
        if(args.RowIndex<0||channels.Rows[args.RowIndex].Tag is not Entry e)return;
        ShowGuide(e);
        if(args.ColumnIndex==4)
        {
            // HashSet.Add returns false when the id is already present, so one call both adds a
            // new favourite and detects an existing one to remove.
            if(!store.State.Favourites.Add(e.Id))store.State.Favourites.Remove(e.Id);store.Save();Render();
        }
        else if(args.ColumnIndex!=3)Play(e);
    }
    void RenderPosters(List<Entry> entries)
    {
        // AutoScrollPosition reads back as negative offsets but is set with positive ones. The
        // position is saved, zeroed while the cards are replaced, then restored negated after
        // layout. Old cards are disposed, not just removed, to free their handles.
        var scroll=posters.AutoScrollPosition;posters.AutoScrollPosition=Point.Empty;posters.SuspendLayout();foreach(var c in posters.Controls.Cast<Control>().ToList())c.Dispose();posters.Controls.Clear();
        if(selectedSeries!=null)posters.Controls.Add(Button("‹ Tutte le serie",()=>Choose(Kind.Series),false,174));
        foreach(var e in entries.Take(posterLimit))
        {
            var card=new PosterCard{Width=192,Height=324,BackColor=Surface,Margin=new Padding(9),Cursor=Cursors.Hand};
            var cover=new PictureBox{Dock=DockStyle.Top,Height=252,SizeMode=PictureBoxSizeMode.Zoom,BackColor=Color.FromArgb(31,32,40),Image=images.GetValueOrDefault(e.Logo),Tag=e.Logo};
            // Episodes are prefixed with season and episode numbers. A saved position adds a
            // resume line, while a mark with a duration but position 0 shows as watched.
            var label=TextLabel((e.Kind==Kind.Episode?$"S{e.Season} E{e.Episode} · ":"")+e.Title,10,FontStyle.Bold);label.Dock=DockStyle.Fill;label.Padding=new Padding(9);var mark=store.State.Marks.GetValueOrDefault(e.Id);if(mark?.Position>0)label.Text+="\n↶ Riprendi · "+Util.Time(mark.Position);else if(mark?.Duration>0)label.Text+="\n✓ Visto";
            card.Controls.Add(label);card.Controls.Add(cover);
            // The card, its cover and its label each open the entry, because clicks on child
            // controls do not reach the card.
            void Open(object? s,EventArgs args)=>OpenEntry(e);card.Click+=Open;cover.Click+=Open;label.Click+=Open;
            foreach(var part in new Control[]{card,cover,label})
            {
                part.MouseEnter+=(_,_)=>
                {
                    catalogHeroText.Text=e.Title+"\n"+(mark?.Position>0?"Riprendi · "+Util.Time(mark.Position):e.Group)+"\n"+e.Plot;
                    catalogHeroImage.Image=images.GetValueOrDefault(e.Logo);
                    card.BackColor=Orange;
                };
                // Moving from the card onto its own cover or label raises MouseLeave on the card,
                // so the highlight is cleared only when the pointer is really outside the card's
                // screen rectangle.
                part.MouseLeave+=(_,_)=>{if(!card.RectangleToScreen(card.ClientRectangle).Contains(Cursor.Position))card.BackColor=Surface;};
            }
            // The callback may run after a later Render has replaced the cards, so it fills the
            // covers on screen that carry this address.
            posters.Controls.Add(card);LoadImage(e.Logo,()=>{foreach(var shown in posters.Controls.OfType<PosterCard>().SelectMany(c=>c.Controls.OfType<PictureBox>()).Where(p=>Equals(p.Tag,e.Logo)))shown.Image=images[e.Logo];});
        }
        // Only the first posterLimit entries become cards. The extra button raises the limit by
        // 120 and re-renders with the scroll position kept.
        if(entries.Count>posterLimit)posters.Controls.Add(Button("Mostra altri",()=>{posterLimit+=120;Render();},false,174));
        posters.ResumeLayout();posters.AutoScrollPosition=new Point(-scroll.X,-scroll.Y);
    }
    async void OpenEntry(Entry e)
    {
        // Opening a series loads its episodes from the stored entries, sorted by season then
        // episode, or from Xtream when the series has a provider. They replace any stored episodes
        // of that series and the browser switches into the series drill-down.
        if(e.Kind==Kind.Series){await Busy(async()=>{var episodes=store.State.Entries.Where(r=>r.Kind==Kind.Episode&&r.SeriesId==e.Id).OrderBy(r=>r.Season).ThenBy(r=>r.Episode).ToList();if(e.Provider.Length>0)episodes=await Xtream.Episodes(e);store.State.Entries.RemoveAll(r=>r.Kind==Kind.Episode&&r.SeriesId==e.Id);store.State.Entries.AddRange(episodes);store.Save();posterLimit=120;selectedSeries=e.Id;browserTitle.Text=e.Title;search.Text="";Render();});return;}
        var mark=store.State.Marks.GetValueOrDefault(e.Id);
        if(mark?.Position>0)
        {
            var answer=MessageBox.Show("Riprendere da "+Util.Time(store.State.Marks[e.Id].Position)+"?\nSì: riprendi · No: dall’inizio",e.Title,MessageBoxButtons.YesNoCancel);
            if(answer==DialogResult.Cancel)return;
            // "Yes" passes null so Play starts from the saved mark, "No" passes 0 so no start time
            // is set, and Cancel does nothing.
            Play(e,answer==DialogResult.No?0:null);
        }else Play(e);
    }
    async void LoadImage(string url,Action refresh)
    {
        // A URL is requested once per session: a failed download stays in fetching and is not
        // tried again. Non-web addresses are skipped, and requests stop once either the cache or
        // the requested set reaches 500.
        if(!Util.Web(url)||images.ContainsKey(url)||!fetching.Add(url)||images.Count>=500||fetching.Count>=500)return;
        await imageGate.WaitAsync();
        try
        {
            // Images are shrunk to fit 320×320 while keeping their aspect ratio, e.g. 1280×720
            // scales by 0.25 to 320×180, and each side is at least 1 px. Decoding failures are
            // swallowed, and an image that arrives during closing is discarded.
            using var stream=new MemoryStream(await Net.Data(url,8000000));using var original=Image.FromStream(stream);var scale=Math.Min(320D/original.Width,320D/original.Height);var image=new Bitmap(original,new Size(Math.Max(1,(int)Math.Round(original.Width*scale)),Math.Max(1,(int)Math.Round(original.Height*scale))));if(closing){image.Dispose();return;}images[url]=image;refresh();
        }catch{}
        finally{imageGate.Release();}
    }
    void Play(Entry e,double? position=null)
    {
        if(e.Url.Length==0)return;
        // Progress of the previous item is saved before stopping, since SaveProgress reads the
        // player's current time. A user-chosen play resets the recovery count.
        SaveProgress();player.Stop();current=e;recoveries=0;store.State.Last=e.Id;store.Save();
        title.Text=e.Title;status.Text="Apertura…";details.Text="";seek.Visible=e.Kind!=Kind.Channel;jumpBack.Visible=jumpForward.Visible=e.Kind!=Kind.Channel;
        using var media=new Media(vlc,new Uri(e.Url));
        // Live streams that are not HLS also get the continuous-HTTP option.
        media.AddOption(":network-caching=1500");media.AddOption(":file-caching=500");media.AddOption(":http-reconnect");if(e.Kind==Kind.Channel&&!e.Url.Contains(".m3u8",StringComparison.OrdinalIgnoreCase))media.AddOption(":http-continuous");
        // Films and episodes start at the explicit position, or else at the saved mark. A start of
        // 0 adds no option, so playback begins at the beginning.
        if(e.Kind!=Kind.Channel){var start=position??store.State.Marks.GetValueOrDefault(e.Id)?.Position??0;if(start>0)media.AddOption(":start-time="+start.ToString(CultureInfo.InvariantCulture));}
        // Volume is applied after Play, once the player has the audio output of the new media.
        player.AspectRatio=null;player.CropGeometry=null;player.Scale=0;player.Play(media);volumePending=true;lastAdvance=DateTime.Now;lastTime=-1;channels.Invalidate();
    }
    void Stop(){SaveProgress();player.Stop();status.Text="Riproduzione interrotta";}
    /// <summary>
    /// Applies the slider's value once to the audio output of the media that Play started, when that
    /// output reports its level or at the latest on the next tick. Until libvlc hands the output out,
    /// Volume reads -1 and a level set is lost. True once nothing is left to apply.
    /// </summary>
    bool ApplyVolume(){if(!closing&&volumePending&&player.Volume>=0){volumePending=false;player.Volume=volume.Value;}return closing||!volumePending;}
    /// <summary>
    /// Nothing is saved for live channels or before the first second. A finish, or a position
    /// within 15 s of the end, is stored as position 0, e.g. 3590 s of 3600 s, so the entry leaves
    /// the resume list while its length is kept.
    /// </summary>
    void SaveProgress(bool ended=false){if(current==null||current.Kind==Kind.Channel)return;var position=player.Time/1000.0;var length=player.Length/1000.0;if((position>1||ended)){store.State.Marks[current.Id]=new Bookmark((ended||(length>0&&position>=length-15))?0:position,length,DateTimeOffset.Now);store.Save();}}
    /// <summary>
    /// Jumps are clamped at zero only. A jump past the end is left to the player.
    /// </summary>
    void Jump(int seconds){if(player.IsSeekable)player.Time=Math.Max(0,player.Time+seconds*1000L);}
    /// <summary>
    /// Play resets the counter to 0, so it is saved and restored around the call. This allows at
    /// most two automatic restarts after each channel the user opens.
    /// </summary>
    void Recover(){if(current==null||current.Kind!=Kind.Channel||recoveries>=2)return;recoveries++;var n=recoveries;Play(current);recoveries=n;status.Text="Ripristino della diretta…";}
    void TickPlayer()
    {
        if(closing)return;
        ApplyVolume();
        // Progress is saved about every five seconds while playing, as well as on stop, switch and
        // close.
        if(DateTime.Now-lastSave>TimeSpan.FromSeconds(5)){SaveProgress();lastSave=DateTime.Now;}
        pause.Text=player.IsPlaying?"Pausa":"Riprendi";
        if(current is not null)
        {
            if(player.IsPlaying)status.Text="In riproduzione";
            uint width=0,height=0;
            // Size(0,…) reads the first video track's dimensions. It fails until the video size is
            // known, and the header keeps its previous text until then.
            if(player.Size(0,ref width,ref height))resolution.Text=(current.Kind==Kind.Channel?"IN DIRETTA":"PLAYER")+" · "+width+" × "+height;
            var programme=store.Guide.Now(current,DateTimeOffset.Now);
            details.Text=current.Kind==Kind.Channel
                ?programme==null?"Guida non disponibile":programme.Title+"\n"+programme.Start.ToLocalTime().ToString("HH:mm")+" – "+programme.Stop.ToLocalTime().ToString("HH:mm")+"\n"+programme.Detail
                :Util.Time(player.Time/1000.0)+" / "+Util.Time(player.Length/1000.0)+"\n"+current.Plot;
            // The slider is not updated while the user drags it, or the thumb would jump back
            // under the pointer.
            if(!seeking&&player.Length>0)seek.Value=Math.Clamp((int)((double)player.Time/player.Length*1000),0,1000);
            seek.Enabled=player.IsSeekable;
            var time=player.Time;
            // Stall watchdog: when the clock has not advanced for 15 s while the player claims to
            // be playing, a live channel is restarted. Recover ignores films and episodes.
            if(time>lastTime){lastTime=time;lastAdvance=DateTime.Now;}
            else if(player.IsPlaying&&lastTime>0&&DateTime.Now-lastAdvance>TimeSpan.FromSeconds(15)){Recover();lastAdvance=DateTime.Now;}
        }
        if(full)
        {
            var pointer=Cursor.Position;
            if(pointer!=lastMouse){lastMouse=pointer;lastMovement=DateTime.Now;}
            // The overlay stays up for 4 s after the last pointer movement, and for as long as the
            // pointer rests on it.
            var visible=DateTime.Now-lastMovement<TimeSpan.FromSeconds(4)||(overlay.Visible&&overlay.Bounds.Contains(pointer));
            overlay.SetPlayback(current,current==null?null:store.Guide.Now(current,DateTimeOffset.Now),player.IsPlaying,volume.Value,player.Time,player.Length,player.IsSeekable);
            if(visible){PositionOverlay();if(!overlay.Visible)overlay.Show(this);}
            else if(overlay.Visible)overlay.Hide();
        }
    }
    void PositionOverlay()
    {
        // The overlay spans the window's bottom edge with a 24 px inset, and it is shorter for
        // live channels. E.g. on a 1920×1080 screen at 96 DPI a film gives bounds 24, 866, 1872,
        // 190.
        var bounds=Bounds;var inset=(int)(24*DeviceDpi/96F);var height=(int)((current?.Kind==Kind.Channel?158:190)*DeviceDpi/96F);overlay.Bounds=new Rectangle(bounds.Left+inset,bounds.Bottom-height-inset,bounds.Width-inset*2,height);
    }
    void ToggleFull()
    {
        if(!full)
        {
            // The window's border, state and bounds are kept so leaving fullscreen can restore
            // them. The state goes to Normal before the bounds are set to the whole screen, since
            // a maximized window's bounds cannot be set directly.
            oldBorder=FormBorderStyle;oldState=WindowState;oldBounds=Bounds;full=true;sidebar.Visible=railSpace.Visible=false;split.Panel1Collapsed=true;playerHeader.Visible=false;controls.Visible=false;
            FormBorderStyle=FormBorderStyle.None;WindowState=FormWindowState.Normal;Bounds=Screen.FromControl(this).Bounds;
            videoArea.BringToFront();videoArea.PerformLayout();
            player.AspectRatio=null;player.CropGeometry=null;player.Scale=0;lastMovement=DateTime.Now;PositionOverlay();overlay.Show(this);
        }
        else
        {
            // Bounds are restored before WindowState, so a window that was maximized returns to
            // maximized over its previous normal bounds.
            overlay.Hide();full=false;FormBorderStyle=oldBorder;Bounds=oldBounds;WindowState=oldState;sidebar.Visible=railSpace.Visible=true;split.Panel1Collapsed=false;playerHeader.Visible=controls.Visible=true;
            videoArea.PerformLayout();player.Scale=0;
        }
    }
    /// <summary>
    /// Shortcuts are ignored while a text box has focus, so typing a space or F in search does not
    /// control playback. Escape acts only in fullscreen.
    /// </summary>
    void KeysPressed(object? s,KeyEventArgs e){if(search.ContainsFocus||ActiveControl is TextBoxBase)return;if(e.KeyCode==Keys.Escape&&full){ToggleFull();e.Handled=true;}else if(e.KeyCode==Keys.F){ToggleFull();e.Handled=true;}else if(e.KeyCode==Keys.Space){player.SetPause(player.IsPlaying);e.Handled=true;}else if(e.Control&&e.KeyCode==Keys.Right){Jump(30);e.Handled=true;}else if(e.Control&&e.KeyCode==Keys.Left){Jump(-10);e.Handled=true;}}
    void Tracks()
    {
        // A second call while the menu is open closes it. Old items are disposed before the menu
        // is rebuilt from the current media's audio and subtitle tracks. The first two rows are
        // disabled information lines.
        if(closing||IsDisposed)return;var m=tracksMenu;if(m.Visible){m.Close();return;}while(m.Items.Count>0)m.Items[0].Dispose();m.Items.Add("Qualità automatica · VLC").Enabled=false;m.Items.Add("GPU · decodifica hardware automatica se supportata").Enabled=false;m.Items.Add(new ToolStripSeparator());
        foreach(var track in player.AudioTrackDescription)m.Items.Add("Audio · "+track.Name).Click+=(_,_)=>player.SetAudioTrack(track.Id);
        // Subtitle id -1 turns subtitles off.
        m.Items.Add(new ToolStripSeparator());m.Items.Add("Sottotitoli disattivati").Click+=(_,_)=>player.SetSpu(-1);foreach(var track in player.SpuDescription)m.Items.Add("Sottotitoli · "+track.Name).Click+=(_,_)=>player.SetSpu(track.Id);m.Show(Cursor.Position);
    }
    /// <summary>
    /// Only one operation runs at a time: a call made while another is running returns at once. Any
    /// exception ends in one generic warning, and the busy flag and wait cursor are reset either
    /// way.
    /// </summary>
    async Task Busy(Func<Task> work){if(busy)return;busy=true;UseWaitCursor=true;try{await work();}catch(Exception){MessageBox.Show("Operazione non riuscita. Verifica la sorgente, le credenziali e la connessione.","Mimerel",MessageBoxButtons.OK,MessageBoxIcon.Warning);}finally{busy=false;UseWaitCursor=false;}}
    async Task Import(string location)
    {
        // The source id is derived from the location, so importing the same playlist again
        // replaces its entries and source record instead of adding duplicates. A web URL is titled
        // by its host, e.g. "example.org", and a file by its name. A guide URL declared in the
        // playlist replaces the stored one.
        await Busy(async()=>{status.Text="Caricamento playlist…";var id=Util.Id("m3u|"+location);var result=await Task.Run(async()=>Playlist.Parse(await Net.Text(location),id,location));store.State.Entries.RemoveAll(e=>e.Source==id);store.State.Entries.AddRange(result.Entries);store.State.Sources.RemoveAll(s=>s.Id==id);store.State.Sources.Add(new Source(id,Uri.TryCreate(location,UriKind.Absolute,out var uri)&&!uri.IsFile?uri.Host:Path.GetFileName(location),location,false));if(result.GuideUrl.Length>0)store.State.GuideUrl=result.GuideUrl;store.Save();Choose(Kind.Channel);status.Text="Playlist importata: "+result.Entries.Count(e=>e.Kind==Kind.Channel)+" canali.";});
        if(store.State.GuideUrl.Length>0)await UpdateGuide(true);
    }
    async Task ImportXtream(string server,string user,string password)
    {
        // Works like Import but keyed on the account string. The account's guide URL is stored
        // unconditionally, replacing any guide set before.
        await Busy(async()=>{var account=Xtream.Account(server,user,password);var id=Util.Id("xtream|"+account);status.Text="Caricamento cataloghi…";var entries=await Xtream.Catalog(account,id);store.State.Entries.RemoveAll(e=>e.Source==id);store.State.Entries.AddRange(entries);store.State.Sources.RemoveAll(s=>s.Id==id);store.State.Sources.Add(new Source(id,new Uri(server).Host,account,true));store.State.GuideUrl=Xtream.GuideUrl(account);store.Save();Choose(Kind.Channel);status.Text="Cataloghi importati.";});
        if(store.State.GuideUrl.Length>0)await UpdateGuide(true);
    }
    async Task UpdateGuide(bool quiet=false)
    {
        if(store.State.GuideUrl.Length==0)return;
        try
        {
            // The guide is downloaded and parsed off the UI thread, then replaces the Store's
            // guide, is saved with its timestamp and the view is re-rendered. In quiet mode
            // failures leave the old guide without a message.
            var bytes=await Net.Data(store.State.GuideUrl,100000000);var guide=await Task.Run(()=>XmlGuide.Parse(bytes));store.Guide=guide;store.State.GuideUpdated=DateTimeOffset.Now;store.SaveGuide();Render();
        }
        catch{if(!quiet)MessageBox.Show("Guida non disponibile. Verifica la sorgente XMLTV.","Mimerel");}
    }
    void Sources()
    {
        using var form=new Form{Text="Sorgenti e guida TV",Size=new(690,620),MinimumSize=new(600,520),StartPosition=FormStartPosition.CenterParent,BackColor=Base,ForeColor=Color.White,Font=Font};Theme.Window(form);
        var tabs=new ModernTabs{Dock=DockStyle.Fill};form.Controls.Add(tabs);
        // Each tab is a scrolling top-down panel registered under the given name.
        FlowLayoutPanel Tab(string name){var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new(20),FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true};tabs.AddTab(name,panel);return panel;}
        // Each handler closes the dialog before awaiting the import. Once ShowDialog returns, the
        // using statement disposes the form and its fields, so every value is read before that
        // point.
        var m3u=Tab("Playlist");var heading=TextLabel("Playlist da link o file",17,FontStyle.Bold);heading.Size=new(560,40);m3u.Controls.Add(heading);var url=Field(m3u,"Incolla il link della playlist · https://…");m3u.Controls.Add(Button("Importa indirizzo",async()=>{var location=url.Text.Trim();if(!Util.Web(location)){MessageBox.Show("Inserisci un URL HTTP/HTTPS valido.");return;}form.Close();await Import(location);},true,200));m3u.Controls.Add(Button("Apri file M3U…",async()=>{using var dialog=new OpenFileDialog{Filter="Playlist M3U|*.m3u;*.m3u8;*.txt|Tutti i file|*.*"};if(dialog.ShowDialog()!=DialogResult.OK)return;form.Close();await Import(dialog.FileName);},false,200));var keepInfo=TextLabel("Categorie e ordine rimangono quelli della playlist. Film e serie vengono separati dalla diretta.",10);keepInfo.Size=new(560,65);m3u.Controls.Add(keepInfo);
        // Refresh re-imports each source in turn. An Xtream source's stored location is expected
        // to be a URL whose path ends in "player_api.php" with username and password in its query;
        // the server is rebuilt by cutting that file name off the path.
        m3u.Controls.Add(Button("Aggiorna sorgenti",async()=>{form.Close();foreach(var source in store.State.Sources.ToArray()){if(source.Xtream){var uri=new Uri(source.Location);var query=Xtream.Query(uri.Query);var path=uri.GetLeftPart(UriPartial.Path);await ImportXtream(path.Substring(0,path.Length-"player_api.php".Length).TrimEnd('/'),query.GetValueOrDefault("username",""),query.GetValueOrDefault("password",""));}else await Import(source.Location);}},false,200));
        // Removing a source drops its entries and record, saves, resets the browser to the channel
        // list and removes its row from the dialog.
        foreach(var source in store.State.Sources.ToArray()){var row=new FlowLayoutPanel{Width=570,Height=50};var label=TextLabel(source.Title,10);label.Size=new(350,44);row.Controls.Add(label);row.Controls.Add(Button("Rimuovi",()=>{if(MessageBox.Show("Rimuovere questa sorgente e i suoi canali?",source.Title,MessageBoxButtons.YesNo)==DialogResult.Yes){store.State.Entries.RemoveAll(e=>e.Source==source.Id);store.State.Sources.Remove(source);store.Save();Choose(Kind.Channel);row.Dispose();}},false,100));m3u.Controls.Add(row);}
        // Server, user and password are copied before Close because the dialog's controls are
        // disposed once it returns.
        var xt=Tab("Xtream");var server=Field(xt,"Server · https://provider.example");var user=Field(xt,"Nome utente");var password=Field(xt,"Password",true);xt.Controls.Add(Button("Importa cataloghi",async()=>{var serverText=server.Text.Trim();var u=user.Text;var p=password.Text;form.Close();await ImportXtream(serverText,u,p);},true,200));var credentialsInfo=TextLabel("Canali, Film e Serie TV. Le credenziali vengono inviate soltanto al server inserito e salvate sul PC.",10);credentialsInfo.Size=new(560,70);xt.Controls.Add(credentialsInfo);
        // Saving the guide field, or choosing a local XMLTV file, stores the location and runs a
        // non-quiet update, so a failure is reported.
        var guideTab=Tab("Guida TV");var detected=TextLabel("Rilevata dalla playlist quando dichiarata, oppure da Xtream. Puoi anche scegliere un file XMLTV o gzip.",11);detected.Size=new(560,80);guideTab.Controls.Add(detected);var guide=Field(guideTab,"https://… / XMLTV",false,store.State.GuideUrl);guideTab.Controls.Add(Button("Salva e aggiorna",async()=>{store.State.GuideUrl=guide.Text.Trim();store.Save();form.Close();await UpdateGuide();},true,200));guideTab.Controls.Add(Button("Apri file XMLTV…",async()=>{using var dialog=new OpenFileDialog{Filter="Guida XMLTV|*.xml;*.xmltv;*.gz|Tutti i file|*.*"};if(dialog.ShowDialog()!=DialogResult.OK)return;store.State.GuideUrl=dialog.FileName;store.Save();form.Close();await UpdateGuide();},false,200));
        form.ShowDialog(this);
    }
    internal static TextBox Field(FlowLayoutPanel panel,string placeholder,bool secure=false,string value="")
    {
        // The box is placed inside a FieldHost for the bordered look, but the bare TextBox is
        // returned so callers can read its text.
        var box=new TextBox{Width=570,Height=34,PlaceholderText=placeholder,BackColor=Surface,ForeColor=Color.White,UseSystemPasswordChar=secure,Text=value,Margin=new(3,8,3,10)};panel.Controls.Add(new FieldHost(box));return box;
    }
}
