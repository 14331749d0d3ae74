using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace NationalInstruments.MXLC.Browse
{
    /// <summary>
    /// Lets the user pick one terminal from a tree with a node per device, plus the onboard clock
    /// when it is supported.
    /// </summary>
    internal class BrowseDialog : Form
    {
        internal readonly TreeView terminalTree = new TreeView { Dock = DockStyle.Fill, HideSelection = false };
        internal readonly Button okButton = new Button { Text = "OK", DialogResult = DialogResult.OK };
        internal readonly Button cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };

        /// <summary>
        /// The fully qualified name of the terminal chosen with OK; null after Cancel or when a
        /// device node was chosen.
        /// </summary>
        public string SelectedValue { get; private set; }

        /// <param name="terminalsByDevice">Per device, each terminal as (unqualified name, fully qualified name).</param>
        public BrowseDialog(IEnumerable<IGrouping<string, Tuple<string, string>>> terminalsByDevice, bool supportsOnBoardClock)
        {
            Text = "Browse Terminals";
            if (supportsOnBoardClock)
            {
                terminalTree.Nodes.Add(new TreeNode(MXLCRefnumInformation.OnBoardClock) { Tag = MXLCRefnumInformation.OnBoardClock });
            }
            foreach (var device in terminalsByDevice)
            {
                terminalTree.Nodes.Add(new TreeNode(device.Key,
                    device.Select(terminal => new TreeNode(terminal.Item1) { Tag = terminal.Item2 }).ToArray()));
            }
            terminalTree.ExpandAll();

            okButton.Click += (sender, e) => SelectedValue = terminalTree.SelectedNode?.Tag as string;
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
            buttons.Controls.Add(cancelButton);
            buttons.Controls.Add(okButton);
            Controls.Add(terminalTree);
            Controls.Add(buttons);
            AcceptButton = okButton;
            CancelButton = cancelButton;
        }
    }
}
