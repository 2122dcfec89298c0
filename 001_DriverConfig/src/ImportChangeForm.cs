/*
 * Confirmation dialog shown before a configuration import. The caller fills the public
 * DeletingTreeView and reads RenameCheckBox. OK closes with DialogResult.Yes and Cancel closes
 * with DialogResult.Cancel.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace DriverConfig
{
    public class ImportChangeForm : Form
    {
        private IContainer components;
        public TTreeViewEx DeletingTreeView;
        private Button OKButton;
        private Button CancellingButton;
        private GroupBox OptionsGroupBox;
        public Label DeletingLabel;
        /// <summary>
        /// Checked by default, so device names are replaced unless the user clears it.
        /// </summary>
        public CheckBox RenameCheckBox;

        public ImportChangeForm()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ImportChangeForm));
            OKButton = new Button();
            CancellingButton = new Button();
            DeletingLabel = new Label();
            OptionsGroupBox = new GroupBox();
            RenameCheckBox = new CheckBox();
            DeletingTreeView = new TTreeViewEx();
            OptionsGroupBox.SuspendLayout();
            SuspendLayout();
            // OKButton
            OKButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            OKButton.DialogResult = DialogResult.Yes;
            OKButton.Location = new Point(15, 454);
            OKButton.Name = "OKButton";
            OKButton.Size = new Size(192, 26);
            OKButton.TabIndex = 28;
            OKButton.Text = "ОК";
            OKButton.UseVisualStyleBackColor = true;
            // CancellingButton
            CancellingButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            CancellingButton.DialogResult = DialogResult.Cancel;
            CancellingButton.Location = new Point(218, 454);
            CancellingButton.Name = "CancellingButton";
            CancellingButton.Size = new Size(192, 26);
            CancellingButton.TabIndex = 29;
            CancellingButton.Text = "Отмена";
            CancellingButton.UseVisualStyleBackColor = true;
            // DeletingLabel
            DeletingLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            DeletingLabel.AutoSize = true;
            DeletingLabel.Location = new Point(12, 82);
            DeletingLabel.Name = "DeletingLabel";
            DeletingLabel.Size = new Size(394, 13);
            DeletingLabel.TabIndex = 31;
            DeletingLabel.Text = "При продолжении будут удалены устройства, отмеченные красным цветом.";
            // OptionsGroupBox
            OptionsGroupBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            OptionsGroupBox.Controls.Add(RenameCheckBox);
            OptionsGroupBox.Location = new Point(15, 12);
            OptionsGroupBox.Name = "OptionsGroupBox";
            OptionsGroupBox.Size = new Size(396, 56);
            OptionsGroupBox.TabIndex = 33;
            OptionsGroupBox.TabStop = false;
            OptionsGroupBox.Text = "Настройки импорта";
            // RenameCheckBox
            RenameCheckBox.AutoSize = true;
            RenameCheckBox.Checked = true;
            RenameCheckBox.CheckState = CheckState.Checked;
            RenameCheckBox.Location = new Point(11, 25);
            RenameCheckBox.Name = "RenameCheckBox";
            RenameCheckBox.Size = new Size(181, 17);
            RenameCheckBox.TabIndex = 33;
            RenameCheckBox.Text = "Заменять названия устройств";
            RenameCheckBox.UseVisualStyleBackColor = true;
            // DeletingTreeView
            DeletingTreeView.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            DeletingTreeView.HideSelection = false;
            DeletingTreeView.HotTracking = true;
            DeletingTreeView.Indent = 19;
            DeletingTreeView.ItemHeight = 20;
            DeletingTreeView.Location = new Point(15, 100);
            DeletingTreeView.Name = "DeletingTreeView";
            DeletingTreeView.Size = new Size(396, 338);
            DeletingTreeView.TabIndex = 26;
            // ImportChangeForm
            AcceptButton = OKButton;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = CancellingButton;
            ClientSize = new Size(422, 495);
            Controls.Add(OptionsGroupBox);
            Controls.Add(DeletingLabel);
            Controls.Add(CancellingButton);
            Controls.Add(OKButton);
            Controls.Add(DeletingTreeView);
            Icon = (Icon)resources.GetObject("$this.Icon");
            MinimizeBox = false;
            MinimumSize = new Size(438, 160);
            Name = "ImportChangeForm";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Импорт конфигурации";
            OptionsGroupBox.ResumeLayout(false);
            OptionsGroupBox.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
