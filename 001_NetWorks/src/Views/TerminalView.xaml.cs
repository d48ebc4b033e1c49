/*
 * Places the main window's shared terminal control in this view's placeholder border whenever the
 * view loads or becomes visible, taking it from wherever it was docked, unless it is popped out or
 * detached.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using NetWorks.Controls;

namespace NetWorks.Views
{
    public partial class TerminalView : UserControl
    {
        public TerminalView()
        {
            InitializeComponent();
            Loaded += (s, e) => MountTerminal();
            IsVisibleChanged += (s, e) =>
            {
                if (IsVisible) MountTerminal();
            };
        }

        public void MountTerminal()
        {
            // Queued at Loaded priority so the move runs after pending layout and load work, not
            // inside the event that asked for it.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
            {
                UnifiedTerminalControl? terminal = MainWindow.Instance?.TerminalControl;
                var placeholder = TerminalPlaceholder;
                
                if (terminal != null && placeholder != null)
                {
                    if (terminal.IsPoppedOut || terminal.IsDetached) return;

                    // A WPF element can have only one parent, so the terminal is removed from its
                    // current Border or Panel before being placed here. If it already sits in this
                    // placeholder, nothing is done.
                    var parent = terminal.Parent;
                    if (parent is System.Windows.Controls.Border currentBorder)
                    {
                        if (currentBorder == placeholder) return;
                        currentBorder.Child = null;
                    }
                    else if (parent is System.Windows.Controls.Panel currentPanel)
                    {
                        currentPanel.Children.Remove(terminal);
                    }
                    
                    terminal.ShowHeaders = true;
                    placeholder.Child = terminal;
                }
            }));
        }
    }
}
