namespace EvtaBex
{
    public partial class App : System.Windows.Application
    {
    }
}
