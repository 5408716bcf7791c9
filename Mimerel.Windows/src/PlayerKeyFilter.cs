namespace Mimerel.Windows;
/// <summary>
/// Hands key presses made in the player's windows (the form and the modeless windows it owns, such
/// as the fullscreen overlay) to the function, with the modifier keys, and swallows those it handled.
/// </summary>
sealed class PlayerKeyFilter(Form form,Func<Keys,bool> handle):IMessageFilter
{
    public bool PreFilterMessage(ref Message m)
    {
        if(m.Msg is not(0x100 or 0x104))return false;
        var window=Control.FromHandle(m.HWnd)?.FindForm();
        return window!=null&&(window==form||window.Owner==form&&!window.Modal)&&handle((Keys)(int)m.WParam|Control.ModifierKeys);
    }
}
