#if MONO
namespace Mimerel.Windows;
/// <summary>
/// Mono's Windows Forms has neither Control.DeviceDpi nor Form.DpiChanged: the DPI is read from the
/// screen, and DpiChanged never fires.
/// </summary>
partial class MainForm
{
    int dpi;
    new int DeviceDpi{get{if(dpi==0){using var g=CreateGraphics();dpi=(int)g.DpiX;}return dpi;}}
    new event EventHandler? DpiChanged{add{}remove{}}
}
#endif
