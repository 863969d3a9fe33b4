/*
 * A user control that loads its XAML and stores the width passed at construction in tabWidth.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace PivotViewer
{
    public partial class TimelineUserControl : UserControl
    {
        public double tabWidth { get; set; }

        public TimelineUserControl(double width)
        {
            InitializeComponent();
            tabWidth = width;
        }
    }
}
