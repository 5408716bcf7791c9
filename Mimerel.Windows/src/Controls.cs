namespace Mimerel.Windows;
/// <summary>A flat button: Primary is the orange action, Selected the current section in the rail.</summary>
class MimerelButton:Button
{
    bool primary,selected;
    public bool Primary{get=>primary;set{primary=value;Restyle();}}
    public bool Selected{get=>selected;set{selected=value;Restyle();}}
    public MimerelButton(){FlatStyle=FlatStyle.Flat;FlatAppearance.BorderSize=0;Height=44;Margin=new Padding(3,4,3,4);Cursor=Cursors.Hand;Restyle();}
    void Restyle(){BackColor=primary?Theme.Orange:selected?Theme.Chosen:Theme.Raised;ForeColor=primary?Color.Black:selected?Theme.Orange:Color.WhiteSmoke;FlatAppearance.MouseOverBackColor=primary?Color.FromArgb(255,145,82):Color.FromArgb(48,49,58);}
}
/// <summary>The drop-down list of categories.</summary>
class CategoryPicker:ComboBox
{
    public CategoryPicker(){DropDownStyle=ComboBoxStyle.DropDownList;FlatStyle=FlatStyle.Flat;BackColor=Theme.Surface;ForeColor=Color.WhiteSmoke;Margin=new Padding(3,8,8,3);MaxDropDownItems=20;}
}
/// <summary>
/// The seek and volume slider. Pressing or dragging moves the thumb under the pointer; ticks mark
/// tenths unless TickStyle is None.
/// </summary>
class DarkSlider:Control
{
    int maximum=10,value;bool dragging;
    public event EventHandler? ValueChanged;
    public TickStyle TickStyle{get;set;}=TickStyle.BottomRight;
    public int Maximum{get=>maximum;set{maximum=Math.Max(1,value);Value=this.value;Invalidate();}}
    public int Value{get=>value;set{var v=Math.Clamp(value,0,maximum);if(v==this.value)return;this.value=v;Invalidate();ValueChanged?.Invoke(this,EventArgs.Empty);}}
    public DarkSlider(){SetStyle(ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.ResizeRedraw|ControlStyles.UserPaint,true);Height=32;Cursor=Cursors.Hand;}
    void Follow(int x)=>Value=(int)Math.Round((x-8)*(double)maximum/Math.Max(1,Width-16));
    protected override void OnMouseDown(MouseEventArgs e){if(e.Button==MouseButtons.Left){dragging=true;Follow(e.X);}base.OnMouseDown(e);}
    protected override void OnMouseMove(MouseEventArgs e){if(dragging)Follow(e.X);base.OnMouseMove(e);}
    protected override void OnMouseUp(MouseEventArgs e){dragging=false;base.OnMouseUp(e);}
    protected override void OnPaint(PaintEventArgs e)
    {
        var g=e.Graphics;g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;g.Clear(BackColor);var y=Height/2;var x=8+(Width-16)*value/maximum;
        using(var track=new SolidBrush(Enabled?Theme.Border:Theme.Surface))g.FillRectangle(track,8,y-2,Width-16,4);
        using(var done=new SolidBrush(Enabled?Theme.Orange:Theme.Muted)){g.FillRectangle(done,8,y-2,x-8,4);g.FillEllipse(done,x-7,y-7,14,14);}
        if(TickStyle!=TickStyle.None)using(var tick=new Pen(Theme.Muted))for(var i=0;i<=10;i++){var t=8+(Width-16)*i/10;g.DrawLine(tick,t,y+9,t,y+12);}
    }
}
/// <summary>The panel of a film or series card.</summary>
class PosterCard:Panel
{
    public PosterCard(){DoubleBuffered=true;Padding=new Padding(2);}
}
/// <summary>
/// The panel a text field sits in: the box without its own border, and its placeholder text shown,
/// muted, while the box is empty.
/// </summary>
class FieldHost:Panel
{
    public FieldHost(TextBox box)
    {
        var hint=new Label{Text=box.PlaceholderText,ForeColor=Theme.Muted,BackColor=box.BackColor,Dock=DockStyle.Fill,Cursor=Cursors.IBeam,TextAlign=ContentAlignment.MiddleLeft,Font=box.Font,Visible=box.Text.Length==0};
        Size=new Size(box.Width+20,box.Height+14);Margin=box.Margin;Padding=new Padding(10,7,10,7);BackColor=box.BackColor;
        box.BorderStyle=BorderStyle.None;box.Dock=DockStyle.Fill;Controls.Add(box);Controls.Add(hint);hint.BringToFront();
        hint.Click+=(_,_)=>box.Focus();box.TextChanged+=(_,_)=>hint.Visible=box.Text.Length==0;
    }
    protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);using var pen=new Pen(Theme.Border);e.Graphics.DrawRectangle(pen,0,0,Width-1,Height-1);}
}
/// <summary>Dark tabs, each page holding one control.</summary>
class ModernTabs:TabControl
{
    public ModernTabs(){DrawMode=TabDrawMode.OwnerDrawFixed;SizeMode=TabSizeMode.Fixed;ItemSize=new Size(150,40);}
    public void AddTab(string name,Control content){var page=new TabPage(name){BackColor=Theme.Base,ForeColor=Color.WhiteSmoke};content.Dock=DockStyle.Fill;page.Controls.Add(content);TabPages.Add(page);}
    protected override void OnDrawItem(DrawItemEventArgs e)
    {
        var selected=e.Index==SelectedIndex;using var back=new SolidBrush(selected?Theme.Raised:Theme.Surface);e.Graphics.FillRectangle(back,e.Bounds);
        if(selected)using(var line=new SolidBrush(Theme.Orange))e.Graphics.FillRectangle(line,e.Bounds.X,e.Bounds.Bottom-3,e.Bounds.Width,3);
        TextRenderer.DrawText(e.Graphics,TabPages[e.Index].Text,Font,e.Bounds,selected?Color.White:Theme.Muted,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
    }
}
