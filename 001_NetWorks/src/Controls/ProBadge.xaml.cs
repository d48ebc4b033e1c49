/*
 * Code-behind for a small purple PRO label with no logic of its own, the twin of BetaBadge.
 */
using System.Windows.Controls;

namespace NetWorks.Controls;

public partial class ProBadge : UserControl
{
    public ProBadge()
    {
        InitializeComponent();
    }
}
