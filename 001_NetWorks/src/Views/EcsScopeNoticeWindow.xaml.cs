/*
 * Notice dialog that Continue closes with DialogResult true, after which the caller reads
 * KeepShowingNotice.
 */
using System.Windows;

namespace NetWorks.Views
{
    public partial class EcsScopeNoticeWindow : Window
    {
        /// <summary>
        /// IsChecked is nullable, so only a definite tick counts as true.
        /// </summary>
        public bool KeepShowingNotice => ChkKeepShowing.IsChecked == true;

        public EcsScopeNoticeWindow()
        {
            InitializeComponent();
        }

        private void BtnContinue_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
