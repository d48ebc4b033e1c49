/*
 * Immutable display row for one logged file transfer, with every value pre-formatted as text and
 * set only at creation.
 */
using NetWorks.Helpers;
using System.Diagnostics.Eventing.Reader;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace NetWorks.Views
{
    public sealed class TransferDisplayItem
    {
        /// <summary>
        /// Each field defaults to an empty string, so unset fields read as empty rather than null.
        /// </summary>
        public string TimeText { get; init; } = "";
        public string ReasonText { get; init; } = "";
        public string Protocol { get; init; } = "";
        public string Client { get; init; } = "";
        public string DirectionText { get; init; } = "";
        public string FileName { get; init; } = "";
        public string SizeText { get; init; } = "";
        public string Result { get; init; } = "";
    }
}
