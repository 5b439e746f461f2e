using Xamarin.Forms;

namespace Syvatec.Forms
{
    /// <summary>
    /// What the hub needs from the running application: its pages and resources, name and version,
    /// the loading flag, the network level and the splash and shell.
    /// </summary>
    public interface IDisplay
    {
        Page MainPage { get; set; }
        ResourceDictionary Resources { get; }
        string Name { get; }
        string Version { get; }
        bool Loading { get; set; }
        Syvatec.NetworkAccessEnum IsConnected { get; set; }
        Page CurrentPage { get; }
        void ShowSplash();
        void StartShell();
    }
}
