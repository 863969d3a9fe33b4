/*
 * A dialog that shows an error's type, message and collection, with the exception text hidden at
 * first. Details enlarges the window to 424 and reveals the exception text and a Close button.
 * Close hides them again and shrinks the window to 274. OK and Cancel close the dialog with true
 * or false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace PivotViewer
{
    public partial class ErrorMessageWindow : ChildWindow
    {
        public ErrorMessageWindow(string error, string message, string collection, string exception)
        {
            InitializeComponent();

            ErrorType.Text = error;
            Message.Text = message;
            Collection.Text = collection;
            ExceptionText.Text = exception;
        }

        public void SetHeight(double value)
        {
            this.Height = value;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void DetailsButton_Click(object sender, RoutedEventArgs e)
        {
            // The extra height makes room for the 150-high exception text box.
            SetHeight(424);
            DetailsButton.Visibility = Visibility.Collapsed;
            ExceptionText.Height = 150;
            ExceptionText.Visibility = Visibility.Visible;
            CloseButton.Visibility = Visibility.Visible;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            ExceptionText.Height = 150;
            ExceptionText.Visibility = Visibility.Collapsed;
            CloseButton.Visibility = Visibility.Collapsed;
            // The collapsed height differs from the 300 that MainPage sets when it first shows the
            // window.
            SetHeight(274);
            DetailsButton.Visibility = Visibility.Visible;
        }


    }
}
