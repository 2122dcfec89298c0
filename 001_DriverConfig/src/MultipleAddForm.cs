/*
 * Asks for how many items to add, from 1 up to MaxCount, then closes and starts the add operation
 * in TWaitForm with that count and Node.
 */
using System;
using System.Windows.Forms;
using System.Xml;

namespace DriverConfig
{
  public partial class MultipleAddForm : Form
  {
    public int MaxCount = 1;

    public XmlNode Node;
    public ConfigForm MainForm;

    public MultipleAddForm()
    {
      InitializeComponent();
    }

    /// <summary>
    /// Bounds and label are reapplied whenever visibility changes, so MaxCount must be set before
    /// the form is shown.
    /// </summary>
    private void MultipleAddForm_VisibleChanged(object sender, EventArgs e)
    {
      this.CountUpDown.Minimum = 1;
      this.CountUpDown.Maximum = this.MaxCount;
      this.InfoLabel.Text = "Количество элементов (до " + this.MaxCount + "):";
    }

    private void AddButton_Click(object sender, EventArgs e)
    {
      this.Close();
      new TWaitForm(this.MainForm, TLongOperationID.Add, new object[] { Convert.ToInt32(this.CountUpDown.Value), this.Node }).ShowDialog();
    }
  }
}
