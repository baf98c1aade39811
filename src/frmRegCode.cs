/*
 * A modal dialog that collects a licence code and validates it. Only if the code is valid does it
 * store it in a per-factory file under the common application data folder and close with OK.
 * Cancelling closes with Cancel and writes nothing.
 */
namespace CardReader
{
    using System;
    using System.IO;
    using System.Text.RegularExpressions;
    using System.Windows.Forms;

    /// <summary>
    /// 注册窗口：输入并保存授权码
    /// </summary>
    internal class frmRegCode : Form
    {
        private string str_FactCode;
        private string str_key;
        private Label lblRegCode;
        private TextBox txtRegCode;
        private Button btnOK;
        private Button btnCancel;

        public frmRegCode(string str_FactCode, string str_key)
        {
            this.str_FactCode = str_FactCode;
            this.str_key = str_key;
            this.InitializeComponent();
        }

        /// <summary>
        /// 确定：校验授权码，通过后保存
        /// </summary>
        private void btnOK_Click(object sender, EventArgs e)
        {
            string str_regcode = this.txtRegCode.Text.Trim();
            if (str_regcode == "")
            {
                MessageBox.Show("请输入授权码！", "提示");
                return;
            }
            // Besides being non-empty, the code must be exactly 32 hex digits. Each failed check
            // shows a message and leaves the dialog open for another try.
            if (!Regex.IsMatch(str_regcode, "^[0-9A-Fa-f]{32}$"))
            {
                MessageBox.Show("授权码格式不正确，应为32位十六进制字符！", "提示");
                return;
            }
            if (!new RegCode().JudgeRegCode(this.str_key, str_regcode))
            {
                MessageBox.Show("授权码无效或已过期！", "提示");
                return;
            }
            // The path is CommonApplicationData\RegCode_<str_FactCode>.dat, and an existing file
            // is overwritten.
            File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\RegCode_" + this.str_FactCode + ".dat", str_regcode);
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void InitializeComponent()
        {
            this.lblRegCode = new Label();
            this.txtRegCode = new TextBox();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            base.SuspendLayout();
            this.lblRegCode.AutoSize = true;
            this.lblRegCode.Location = new System.Drawing.Point(12, 15);
            this.lblRegCode.Name = "lblRegCode";
            this.lblRegCode.Text = "授权码：";
            this.txtRegCode.Location = new System.Drawing.Point(70, 12);
            this.txtRegCode.MaxLength = 32;
            this.txtRegCode.Name = "txtRegCode";
            this.txtRegCode.Size = new System.Drawing.Size(260, 21);
            this.txtRegCode.TabIndex = 0;
            this.btnOK.Location = new System.Drawing.Point(174, 45);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 23);
            this.btnOK.TabIndex = 1;
            this.btnOK.Text = "确定";
            this.btnOK.Click += new EventHandler(this.btnOK_Click);
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(255, 45);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = "取消";
            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(342, 80);
            this.Controls.Add(this.lblRegCode);
            this.Controls.Add(this.txtRegCode);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmRegCode";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "软件注册";
            base.ResumeLayout(false);
            base.PerformLayout();
        }
    }
}
