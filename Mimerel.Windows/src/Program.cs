namespace Mimerel.Windows;
static class Program
{
    /// <summary>
    /// "--update plan" replaces the program and starts it again without a window; "--updated plan"
    /// confirms that the new program started, then opens the window as usual.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        if(args.Length==2&&args[0]=="--update"){WindowsUpdater.Apply(args[1]);return;}
        if(args.Length==2&&args[0]=="--updated")WindowsUpdater.Started(args[1]);
        Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);Application.Run(new MainForm());
    }
}
