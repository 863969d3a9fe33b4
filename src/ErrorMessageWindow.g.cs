// The partial class that Silverlight's build generates from ErrorMessageWindow.xaml.
namespace PivotViewer
{
    public partial class ErrorMessageWindow : System.Windows.Controls.ChildWindow
    {
        internal System.Windows.Controls.StackPanel LayoutRoot;
        internal System.Windows.Controls.TextBlock ErrorType;
        internal System.Windows.Controls.TextBlock Message;
        internal System.Windows.Controls.TextBlock Collection;
        internal System.Windows.Controls.TextBlock ExceptionText;
        internal System.Windows.Controls.Button DetailsButton;
        internal System.Windows.Controls.Button CloseButton;
        internal System.Windows.Controls.Button CancelButton;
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
            System.Windows.Application.LoadComponent(this, new System.Uri("/PivotViewer;component/ErrorMessageWindow.xaml", System.UriKind.Relative));
            this.LayoutRoot = ((System.Windows.Controls.StackPanel)(this.FindName("LayoutRoot")));
            this.ErrorType = ((System.Windows.Controls.TextBlock)(this.FindName("ErrorType")));
            this.Message = ((System.Windows.Controls.TextBlock)(this.FindName("Message")));
            this.Collection = ((System.Windows.Controls.TextBlock)(this.FindName("Collection")));
            this.ExceptionText = ((System.Windows.Controls.TextBlock)(this.FindName("ExceptionText")));
            this.DetailsButton = ((System.Windows.Controls.Button)(this.FindName("DetailsButton")));
            this.CloseButton = ((System.Windows.Controls.Button)(this.FindName("CloseButton")));
            this.CancelButton = ((System.Windows.Controls.Button)(this.FindName("CancelButton")));
            this.OKButton = ((System.Windows.Controls.Button)(this.FindName("OKButton")));
        }
    }
}
