using System.Windows;
using System.Windows.Controls;

namespace Wonderboom_FW_update
{
    /// <summary>
    /// Interaction logic for AboutView.xaml
    /// </summary>
    public partial class AboutView : UserControl
    {
        /// <summary>
        /// Loads the XAML layout; this view has no logic of its own.
        /// </summary>
        public AboutView()
        {
            InitializeComponent();
        }
    }
}
