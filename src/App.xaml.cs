using System.Windows;
namespace MCStudio;
public partial class App : Application { }
