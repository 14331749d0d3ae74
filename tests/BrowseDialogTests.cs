/*
 * Builds the dialog from three terminals grouped under two devices, with the onboard clock
 * enabled. The tests check the tree layout and which value SelectedValue holds after a button is
 * pressed. Choose selects nodes and clicks from the Shown handler, so the modal ShowDialog returns
 * without user input.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using NationalInstruments.MXLC.Browse;
using Xunit;

namespace NationalInstruments.MXLC.Tests
{
    public class BrowseDialogTests
    {
        private static BrowseDialog CreateDialog()
        {
            // Each entry is (device, (unqualified name, qualified name)). GroupBy keeps keys in
            // first-seen order, so Dev1 comes before Dev2.
            var terminals = new[]
            {
                Tuple.Create("Dev1", Tuple.Create("PFI0", "/Dev1/PFI0")),
                Tuple.Create("Dev1", Tuple.Create("PFI1", "/Dev1/PFI1")),
                Tuple.Create("Dev2", Tuple.Create("RTSI0", "/Dev2/RTSI0")),
            };
            // Passing true puts the clock node ahead of every device node.
            return new BrowseDialog(terminals.GroupBy(tuple => tuple.Item1, tuple => tuple.Item2), true);
        }

        /// <summary>
        /// Shows the dialog, selects the node at the given path of texts and presses the button.
        /// </summary>
        private static string Choose(Func<BrowseDialog, Button> button, params string[] nodePath)
        {
            using (var dialog = CreateDialog())
            {
                // Shown fires once the modal loop is running, and clicking a button that has a
                // DialogResult closes the form and ends ShowDialog.
                dialog.Shown += (sender, e) =>
                {
                    var nodes = dialog.terminalTree.Nodes;
                    foreach (var text in nodePath)
                    {
                        // Single throws when no node, or more than one node, at this level has the
                        // text, so a wrong path fails the test instead of selecting nothing.
                        dialog.terminalTree.SelectedNode = nodes.Cast<TreeNode>().Single(node => node.Text == text);
                        nodes = dialog.terminalTree.SelectedNode.Nodes;
                    }
                    // PerformClick raises Click, so OK copies the selected node's Tag. Cancel has
                    // no handler, so SelectedValue stays null.
                    button(dialog).PerformClick();
                };
                dialog.ShowDialog();
                // ShowDialog hides the form without disposing it, so the property is still
                // readable until the using block ends.
                return dialog.SelectedValue;
            }
        }

        [Fact]
        public void ShowsTheClockAndATreeOfDevices()
        {
            using (var dialog = CreateDialog())
            {
                var nodes = dialog.terminalTree.Nodes.Cast<TreeNode>();
                Assert.Equal(new[] { "OnboardClock", "Dev1", "Dev2" }, nodes.Select(node => node.Text));
                Assert.Equal(new[] { "PFI0", "PFI1" }, nodes.ElementAt(1).Nodes.Cast<TreeNode>().Select(node => node.Text));
            }
        }

        [Fact]
        public void OkGivesTheChosenTerminalAndNothingElseDoes()
        {
            Assert.Equal("/Dev1/PFI1", Choose(dialog => dialog.okButton, "Dev1", "PFI1"));
            // The clock node's Tag equals its text, so choosing it yields the bare name.
            Assert.Equal("OnboardClock", Choose(dialog => dialog.okButton, "OnboardClock"));
            // A device node has no Tag, so "Tag as string" gives null even with OK.
            Assert.Null(Choose(dialog => dialog.okButton, "Dev2"));
            Assert.Null(Choose(dialog => dialog.cancelButton, "Dev2", "RTSI0"));
        }
    }
}
