using Microsoft.UI.Xaml;

namespace Playthru
{
    public partial class App : Application
    {
        /// <summary>
        /// Each launch creates and shows a new window; the window is not kept in a field here.
        /// </summary>
        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            var mainWindow = new MainWindow();
            mainWindow.Activate();
        }
    }
}
