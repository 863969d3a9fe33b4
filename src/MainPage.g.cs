// The partial class that Silverlight's build generates from MainPage.xaml.
namespace PivotViewer
{
    public partial class MainPage : System.Windows.Controls.UserControl
    {
        internal PivotViewer.AlratixPivotViewer myPivotViewer;

        private bool _contentLoaded;

        /// <summary>
        /// InitializeComponent
        /// </summary>
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;
            _contentLoaded = true;
            System.Windows.Application.LoadComponent(this, new System.Uri("/PivotViewer;component/MainPage.xaml", System.UriKind.Relative));
            this.myPivotViewer = ((PivotViewer.AlratixPivotViewer)(this.FindName("myPivotViewer")));
        }
    }
}
