/*
 * Checks that the talker combo box lists one item per TalkType value, in enum order, each showing
 * its display name. It also checks that setting the selected talker both reads back and changes
 * the shown text.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using LanriVio.Control;
using Xunit;

namespace LanriVio.Tests
{
    public class ComboBoxTalkerTests
    {
        [Fact]
        public void ListsEveryTalkerByDisplayNameAndSelectsTheOneSet()
        {
            using (var form = new Form())
            using (var comboBox = new ComboBoxTalker())
            {
                form.Controls.Add(comboBox);
                form.Show();

                var talkers = Enum.GetValues(typeof(TalkType)).Cast<TalkType>().ToArray();
                Assert.Equal(talkers.Length, comboBox.Items.Count);
                for (int i = 0; i < talkers.Length; i++)
                {
                    // Item i must match the i-th enum value, so the order of the list follows the
                    // order of the enum.
                    Assert.Equal(talkers[i].ToDisplayName(), comboBox.GetItemText(comboBox.Items[i]));
                }

                comboBox.SelectedTalker = TalkType.Akane;
                Assert.Equal(TalkType.Akane, comboBox.SelectedTalker);
                // The shown text is the display name of the talker that was set.
                Assert.Equal("琴葉茜", comboBox.Text);
            }
        }
    }
}
