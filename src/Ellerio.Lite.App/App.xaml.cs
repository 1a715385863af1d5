namespace Ellerio.Lite.App;

public partial class App : System.Windows.Application;
