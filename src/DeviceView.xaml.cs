/*
 * WPF user control code-behind that only builds its XAML-declared content.
 */
using System.Windows.Controls;

namespace Wonderboom_FW_update
{

public partial class DeviceView : UserControl
  {

  public DeviceView()
  {
    this.InitializeComponent();
  }
  }
}
