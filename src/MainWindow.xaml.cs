/*
 * Handles window behaviour: a left-button press drags the window, and a close request during any
 * listed firmware update step is cancelled once while a confirmation overlay is shown. The
 * overlay's buttons either hide it again or shut the application down.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace Wonderboom_FW_update
{

public partial class MainWindow : Window
  {

  public MainWindow()
  {
    this.InitializeComponent();
    // Window_Closing reads the update step from this view model to decide whether closing is
    // blocked.
    this.DataContext = new ApplicationViewModel();
  }

  private void Window_MouseDown(object sender, MouseButtonEventArgs e)
  {
    if (e.ChangedButton != MouseButton.Left)
      return;
    (sender as Window).DragMove();
  }

  private void Window_Closing(object sender, CancelEventArgs e)
  {
    switch ((this.DataContext as ApplicationViewModel)?.FirmwareUpdateStep)
    {
      case FirmwareUpdateStep.PrepareUpdate:
      case FirmwareUpdateStep.ProcessingUpdate:
      case FirmwareUpdateStep.Uploading:
      case FirmwareUpdateStep.Validating:
      case FirmwareUpdateStep.Competing:
        // With the overlay already visible, the close is not cancelled, so a second close request
        // exits.
        if (this.ClosingDialog.Visibility == Visibility.Visible)
          return;
        e.Cancel = true;
        this.ClosingDialog.Visibility = Visibility.Visible;
        break;
    }
  }

  private void StayButton_Click(object sender, RoutedEventArgs e)
  {
    this.ClosingDialog.Visibility = Visibility.Collapsed;
  }

  private void CloseButton_Click(object sender, RoutedEventArgs e)
  {
    Application.Current.Shutdown();
  }

  private void NoAssetsButton_Click(object sender, RoutedEventArgs e)
  {
    Application.Current.Shutdown();
  }
  }
}
