// The partial class that Silverlight's build generates from TimelineUserControl.xaml.
namespace PivotViewer
{
    public partial class TimelineUserControl : System.Windows.Controls.UserControl
    {
        internal TimelineLibrary.TimelineTray timelineView;

        private bool _contentLoaded;

        /// <summary>
        /// InitializeComponent
        /// </summary>
        public void InitializeComponent()
        {
            if (_contentLoaded)
                return;
            _contentLoaded = true;
            System.Windows.Application.LoadComponent(this, new System.Uri("/PivotViewer;component/TimelineUserControl.xaml", System.UriKind.Relative));
            this.timelineView = ((TimelineLibrary.TimelineTray)(this.FindName("timelineView")));
        }
    }
}
