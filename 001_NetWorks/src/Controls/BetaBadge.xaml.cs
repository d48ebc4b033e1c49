/*
 * Code-behind for a small amber BETA label with no logic of its own.
 */
using System.Windows.Controls;

namespace NetWorks.Controls;

public partial class BetaBadge : UserControl
{
    public BetaBadge()
    {
        InitializeComponent();
    }
}
