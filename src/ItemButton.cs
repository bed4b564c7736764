using System.Windows.Controls;

namespace Wonderboom_FW_update
{
    /// <summary>
    /// Button of the scanner page's device list.
    /// </summary>
    public class ItemButton : Button
    {
    }
}
