/*
 * Pairs a server profile with a sidebar status text and indicator brush. SetStatus replaces both
 * values and raises PropertyChanged for each, so bound views redraw.
 */
using System.ComponentModel;
using System.Windows.Media;
using MCStudio.Models;

namespace MCStudio;

/// <summary>侧边栏里的一个服务器：方案本身加上状态文案和指示灯颜色。</summary>
public sealed class ServerItem : INotifyPropertyChanged
{
    public ServerItem(ServerProfile profile) { Profile = profile; }

    public ServerProfile Profile { get; }
    public string StatusText { get; private set; } = "";
    public Brush? Dot { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Both values are assigned before either event fires, so a handler reading one property
    /// already sees the other's new value.
    /// </summary>
    public void SetStatus(string text, Brush dot)
    {
        StatusText = text;
        Dot = dot;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Dot)));
    }
}
