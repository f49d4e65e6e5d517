// Stand-in for the tray icon of the H.NotifyIcon.WinUI package, which this machine's NuGet does
// not serve. Compiled off Windows only, with the members MainWindow uses; on Windows the real
// package is referenced. No tray exists here: it only lets the window's code compile.
using System.Windows.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace H.NotifyIcon;

public class TaskbarIcon : FrameworkElement, IDisposable
{
    public string? ToolTipText { get; set; }

    public ImageSource? IconSource { get; set; }

    public ICommand? LeftClickCommand { get; set; }

    public void Dispose() => GC.SuppressFinalize(this);
}
