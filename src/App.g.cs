// The partial class that Silverlight's build generates from App.xaml.
namespace PivotViewer
{
    public partial class App : System.Windows.Application
    {
        private bool _contentLoaded;

        /// <summary>
        /// InitializeComponent
        /// </summary>
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;
            _contentLoaded = true;
            System.Windows.Application.LoadComponent(this, new System.Uri("/PivotViewer;component/App.xaml", System.UriKind.Relative));
        }
    }
}
