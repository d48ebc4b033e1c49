using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace NetWorks.Views
{
    /// <summary>
    /// Interaction logic for WiresharkStreamerView.xaml
    /// </summary>
    public partial class WiresharkStreamerView : UserControl
    {
    }
}
