using System.IO;
using System.Linq;
using System.Windows.Forms;
using DriverConfig;
using Xunit;

namespace PunktirA.Tests
{
    /// <summary>The configurator's jobs, through ConfigForm and its dialogs under Xvfb.</summary>
    public class ConfigTests
    {
        [Fact]
        public void OpensWithTheTreeBuiltFromTheHostTree()
        {
            using (var cfg = new Cfg())
            {
                Assert.Equal("Конфигуратор драйвера \"Пунктир-А\"", cfg.Form.Text);
                Assert.Single(cfg.Tree.Nodes);
                Assert.Equal(new[] { "Сервер интеграции", "Сегменты охраны", "Периметры" }, cfg.Tree.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
                Assert.NotNull(cfg.Tree.SelectedNode);
                Assert.False(cfg.CanSave);
            }
        }

        [Fact]
        public void BrowsingShowsParamsAndChildren()
        {
            using (var cfg = new Cfg())
            {
                cfg.Select("Сегменты охраны", "Сегмент 1", "Датчики", "Датчик 2");
                Assert.Equal("150", cfg.Item("Distance").Value.ToString());
                Assert.Equal("ДД-А", cfg.Selected.GetParamByID("Type").Value);
                cfg.Select("Сегменты охраны", "Сегмент 1", "Датчики");
                Assert.Equal(new[] { "Датчик 1", "Датчик 2" }, cfg.Get<ListView>("ChildListView").Items.Cast<ListViewItem>().Select(i => i.Text));
            }
        }

        [Fact]
        public void EditsAParameterAndSavesToTheHost()
        {
            using (var cfg = new Cfg())
            {
                int reloads = 0;
                cfg.Rig.HostCore.ReloadRequested += id => reloads++;
                cfg.Select("Сегменты охраны", "Сегмент 1", "Датчики", "Датчик 2");
                cfg.Edit("Distance", "250");
                Assert.True(cfg.CanSave);
                cfg.Click("SaveAllButton");
                Assert.False(cfg.CanSave);
                Assert.Contains("<Param Name=\"Distance\" Value=\"250\" />", File.ReadAllText(cfg.Rig.TreeFile));
                Assert.Equal("250", cfg.Rig.Tree.GetBySdn(15).Params.ReadStr("Distance", ""));
                cfg.Form.Close();
                Assert.Equal(1, reloads);
            }
        }
    
        private static string[] Children(Cfg cfg) => cfg.Tree.SelectedNode.Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray();
        private static TDeviceNodeData Perimeter(Cfg cfg) => cfg.Form.GetTree()[0][2][0];

        [Fact]
        public void AddsSeveralNodesThroughTheCountDialog()
        {
            using (var cfg = new Cfg())
            {
                cfg.Select("Сегменты охраны", "Сегмент 1", "Датчики");
                cfg.Answer(f => { Cfg.Get<NumericUpDown>(f, "CountUpDown").Value = 2; Cfg.Get<Button>(f, "AddButton").PerformClick(); });
                cfg.Click("AddNodesButton");
                Assert.Equal(new[] { "Датчик 1", "Датчик 2", "Датчик 3", "Датчик 4" }, Children(cfg));
                Assert.Equal(new[] { 3, 4 }, cfg.Selected.Skip(2).Select(d => d.BSubDevice.Address));
                Assert.True(cfg.CanSave);
                cfg.Click("SaveAllButton");
                Assert.Equal(4, cfg.Rig.Tree.GetBySdn(13).Children.Count());
                Assert.DoesNotContain(cfg.Rig.Tree.GetBySdn(13).Children, d => d.SDN <= 0);
            }
        }

        [Fact]
        public void DeletesANodeWithItsGroupMembershipAndFromTheChildList()
        {
            using (var cfg = new Cfg())
            {
                cfg.Select("Сегменты охраны", "Сегмент 1", "Датчики", "Датчик 2");
                cfg.Answer(DialogResult.Yes);
                cfg.Click("DelNodesButton");
                Assert.Equal("Датчики", cfg.Tree.SelectedNode.Text);
                Assert.Equal(new[] { "Датчик 1" }, Children(cfg));
                Assert.Equal(new[] { "Датчик 1" }, Perimeter(cfg).GroupedList.Select(d => d.Name));

                cfg.Get<TabControl>("TabControl").SelectedTab = cfg.Get<TabPage>("ChildTabPage");
                Application.DoEvents();
                cfg.Get<ListView>("ChildListView").Items[0].Selected = true;
                cfg.Answer(DialogResult.Yes);
                cfg.Call("DelListMenuItem_Click", null, System.EventArgs.Empty);
                Assert.Empty(Children(cfg));
                cfg.Click("SaveAllButton");
                Assert.Empty(cfg.Rig.Tree.GetBySdn(13).Children);
                Assert.Null(cfg.Rig.Tree.GetBySdn(14));
            }
        }

        [Fact]
        public void ClearsTheDriverConfigurationButKeepsDefaultNodes()
        {
            using (var cfg = new Cfg())
            {
                cfg.Select();
                cfg.Answer(DialogResult.Yes);
                cfg.Call("ImportClearLink_LinkClicked", null, null);
                Assert.Equal(new[] { "Сервер интеграции", "Сегменты охраны", "Периметры" }, Children(cfg));
                Assert.Equal(0, cfg.Form.GetTree()[0][1].Count);
                Assert.Equal(0, cfg.Form.GetTree()[0][2].Count);
                Assert.True(cfg.CanSave);
            }
        }

        [Fact]
        public void ReloadDiscardsChanges()
        {
            using (var cfg = new Cfg())
            {
                cfg.Select("Сегменты охраны", "Сегмент 1", "Датчики", "Датчик 2");
                cfg.Edit("Distance", "250");
                cfg.Answer(DialogResult.Yes);
                cfg.Click("ReloadButton");
                Assert.False(cfg.CanSave);
                cfg.Select("Сегменты охраны", "Сегмент 1", "Датчики", "Датчик 2");
                Assert.Equal("150", cfg.Selected.GetParamByID("Distance").Value);
            }
        }

        [Fact]
        public void ExpandsAndCollapsesTheSelectedBranch()
        {
            using (var cfg = new Cfg())
            {
                TreeNode segments = cfg.Select("Сегменты охраны");
                cfg.Click("CollapseButton");
                Assert.False(segments.IsExpanded);
                cfg.Click("ExpandButton");
                Assert.True(segments.Nodes[0].Nodes[0].IsExpanded);
            }
        }
    }
}
