using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DriverConfig;

namespace PunktirA.Tests
{
    /// <summary>
    /// Answers the modal dialogs that the code under test opens, in order, from a timer that the
    /// dialogs' own message loops run. The first form gives the test's thread a WinForms
    /// synchronization context that nothing pumps after the test; the runner's awaits carry it on
    /// to later tests on other threads, whose forms then post to it and wait for good. Dispose
    /// drops it.
    /// </summary>
    public sealed class Modals : IDisposable
    {
        private readonly Queue<Action<Form>> FAnswers = new Queue<Action<Form>>();
        private readonly Timer FTimer = new Timer { Interval = 50 };
        /// <summary>The captions of the modal dialogs answered so far.</summary>
        public readonly List<string> Dialogs = new List<string>();

        public Modals()
        {
            FTimer.Tick += (s, e) =>
            {
                Form LModal = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && !(f is TWaitForm) && !(f is TImportWaitForm));
                if (LModal != null && FAnswers.Count > 0)
                {
                    Dialogs.Add(LModal.Text);
                    FAnswers.Dequeue()(LModal);
                }
            };
            FTimer.Start();
        }

        /// <summary>Answers the next modal dialog (a message box) with AResult.</summary>
        public void Answer(DialogResult AResult) => FAnswers.Enqueue(f => f.DialogResult = AResult);
        public void Answer(Action<Form> AHandler) => FAnswers.Enqueue(AHandler);
        /// <summary>
        /// Answers the next file dialog with a path. File dialogs run on a thread of their own
        /// while the form's thread waits, so this answers from another thread.
        /// </summary>
        public static void AnswerFileDialog(string APath)
        {
            new System.Threading.Thread(() =>
            {
                for (int i = 0; i < 200; i++)
                {
                    System.Threading.Thread.Sleep(100);
                    Form LDialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().FullName == "System.Windows.Forms.CommonDialog+DialogForm");
                    if (LDialog == null)
                        continue;
                    LDialog.Invoke((Action)(() =>
                    {
                        Controls(LDialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = APath;
                        Controls(LDialog).OfType<Button>().First(b => b.Text == "Open" || b.Text == "Save").PerformClick();
                    }));
                    return;
                }
            }) { IsBackground = true }.Start();
        }

        private static IEnumerable<Control> Controls(Control AControl) => AControl.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));

        public void Dispose()
        {
            FTimer.Dispose();
            System.Threading.SynchronizationContext.SetSynchronizationContext(null);
        }
    }

    /// <summary>
    /// The configurator opened with CreateTree on the rig's host core, as TDriverConfig.Show opens
    /// it, shown under Xvfb; modal dialogs it opens are answered by queued handlers.
    /// </summary>
    public sealed class Cfg : IDisposable
    {
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        public readonly Modals Modals = new Modals();
        public readonly Rig Rig;
        public readonly ConfigForm Form;

        /// <param name="AAnswers">Queues answers for the dialogs that the form opens while it loads.</param>
        public Cfg(Rig ARig = null, ConfigForm AForm = null, int ADriverID = 379, Action<Modals> AAnswers = null)
        {
            Rig = ARig ?? new Rig(AStart: false);
            Form = AForm ?? new ConfigForm("");
            AAnswers?.Invoke(Modals);
            Form.CreateTree(Rig.HostCore, ADriverID);
            Form.Show();
            Application.DoEvents();
        }

        public void Answer(DialogResult AResult) => Modals.Answer(AResult);
        public void Answer(Action<Form> AHandler) => Modals.Answer(AHandler);

        public T Get<T>(string AName) => Get<T>(Form, AName);
        public static T Get<T>(object AObject, string AName) => (T)AObject.GetType().GetField(AName, All).GetValue(AObject);

        public object Call(string AName, params object[] AArgs) => Call(Form, AName, AArgs);
        public static object Call(object AObject, string AName, params object[] AArgs)
        {
            try { return AObject.GetType().GetMethods(All).First(m => m.Name == AName && m.GetParameters().Length == AArgs.Length).Invoke(AObject, AArgs); }
            catch (TargetInvocationException ex) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
        }

        public TreeView Tree => Get<TreeView>("TreeView");
        public TDeviceNodeData Selected => (TDeviceNodeData)Tree.SelectedNode.Tag;
        public PropertyGrid Grid => Get<PropertyGrid>("PropertyGrid");
        public bool CanSave => Get<ToolStripButton>("SaveAllButton").Enabled;

        /// <summary>Selects the node at a path of node texts below the driver node.</summary>
        public TreeNode Select(params string[] APath)
        {
            TreeNode LNode = Tree.Nodes[0];
            foreach (string LText in APath)
                LNode = LNode.Nodes.Cast<TreeNode>().First(n => n.Text == LText);
            Tree.SelectedNode = LNode;
            Application.DoEvents();
            return LNode;
        }

        public void Click(string AButton)
        {
            Get<ToolStripItem>(AButton).PerformClick();
            Application.DoEvents();
        }

        /// <summary>The grid item of a parameter of the selected node.</summary>
        public GridItem Item(string AID)
        {
            GridItem LRoot = Grid.SelectedGridItem;
            while (LRoot.Parent != null)
                LRoot = LRoot.Parent;
            return Find(LRoot, AID);
        }

        private static GridItem Find(GridItem AItem, string AID)
        {
            if (AItem.PropertyDescriptor?.Name == AID)
                return AItem;
            return AItem.GridItems.Cast<GridItem>().Select(i => Find(i, AID)).FirstOrDefault(i => i != null);
        }

        /// <summary>Edits a parameter in the grid, as the user does: the value, then the grid's PropertyValueChanged.</summary>
        public void Edit(string AID, object AValue)
        {
            Grid.SelectedGridItem = Item(AID);
            GridItem LItem = Grid.SelectedGridItem;
            object LOld = LItem.Value;
            LItem.PropertyDescriptor.SetValue(Grid.SelectedObject, AValue);
            Call(Grid, "OnPropertyValueChanged", new PropertyValueChangedEventArgs(LItem, LOld));
            Application.DoEvents();
        }

        public void Dispose()
        {
            if (!Form.IsDisposed)
            {
                Answer(DialogResult.No);
                Form.Close();
                Form.Dispose();
            }
            Modals.Dispose();
            Rig.Dispose();
        }
    }
}
