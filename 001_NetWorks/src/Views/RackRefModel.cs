/*
 * Plain data holders for an equipment rack and its nodes: a rack owns a list of node entries, and
 * every string starts empty instead of null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NetWorks.Helpers;
using MessageBox = System.Windows.MessageBox;
using UserControl = System.Windows.Controls.UserControl;

namespace NetWorks.Views
{
    public class RackRefModel
    {
        public string Order { get; set; } = "";
        public string Color { get; set; } = "";
        public string ColorBrush { get; set; } = "";
        public string Subnet { get; set; } = "";
        public string MasterNode { get; set; } = "";
        public List<NodeRefModel> Nodes { get; set; } = new List<NodeRefModel>();
    }
    public class NodeRefModel
    {
        public string Node { get; set; } = "";
        public string DefaultName { get; set; } = "";
        public string Hostname { get; set; } = "";
        public string NanIp { get; set; } = "";
        public string SwitchPort { get; set; } = "";
        /// <summary>
        /// Built on each read from Hostname, so it follows later changes; an empty Hostname yields
        /// "ssh admin@" with nothing after it.
        /// </summary>
        public string SshCmd { get { return $"ssh admin@{Hostname}"; } }
    }
}
