// The partial class that Silverlight's build generates from IncreaseQuotaWindow.xaml.
namespace PivotViewer
{
    public partial class IncreaseQuotaWindow : System.Windows.Controls.ChildWindow
    {
        internal System.Windows.Controls.StackPanel LayoutRoot;
        internal System.Windows.Controls.Button OKButton;

        private bool _contentLoaded;

        /// <summary>
        /// InitializeComponent
        /// </summary>
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;
            _contentLoaded = true;
            System.Windows.Application.LoadComponent(this, new System.Uri("/PivotViewer;component/IncreaseQuotaWindow.xaml", System.UriKind.Relative));
            this.LayoutRoot = ((System.Windows.Controls.StackPanel)(this.FindName("LayoutRoot")));
            this.OKButton = ((System.Windows.Controls.Button)(this.FindName("OKButton")));
        }
    }
}
