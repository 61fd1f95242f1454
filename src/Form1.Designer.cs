namespace appMelbelix
{
    partial class Form1
    {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            webView21 = new Microsoft.Web.WebView2.WinForms.WebView2();
            labelWarning = new Label();
            panelLoading = new Panel();
            labelLoading = new Label();
            pictureBox1 = new PictureBox();
            ((System.ComponentModel.ISupportInitialize)webView21).BeginInit();
            panelLoading.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)pictureBox1).BeginInit();
            SuspendLayout();
            // 
            // webView21
            // 
            webView21.AllowExternalDrop = true;
            webView21.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            webView21.CreationProperties = null;
            webView21.DefaultBackgroundColor = Color.White;
            webView21.Location = new Point(-1, 1);
            webView21.Name = "webView21";
            webView21.Size = new Size(1870, 1151);
            webView21.TabIndex = 0;
            webView21.ZoomFactor = 1D;
            // 
            // labelWarning
            // 
            labelWarning.AutoSize = true;
            labelWarning.Font = new Font("Segoe UI", 20F);
            labelWarning.Location = new Point(558, 332);
            labelWarning.Name = "labelWarning";
            labelWarning.Size = new Size(777, 46);
            labelWarning.TabIndex = 1;
            labelWarning.Text = "Nincs internetkapcsolat! A Program NEM működik.";
            labelWarning.TextAlign = ContentAlignment.MiddleCenter;
            labelWarning.Visible = false;
            // 
            // panelLoading
            // 
            panelLoading.Controls.Add(pictureBox1);
            panelLoading.Controls.Add(labelLoading);
            panelLoading.Dock = DockStyle.Fill;
            panelLoading.Location = new Point(0, 0);
            panelLoading.Name = "panelLoading";
            panelLoading.Size = new Size(1902, 1153);
            panelLoading.TabIndex = 2;
            // 
            // labelLoading
            // 
            labelLoading.AutoSize = true;
            labelLoading.Font = new Font("Segoe UI", 18F, FontStyle.Regular, GraphicsUnit.Point, 0);
            labelLoading.Location = new Point(678, 246);
            labelLoading.Name = "labelLoading";
            labelLoading.Size = new Size(343, 41);
            labelLoading.TabIndex = 0;
            labelLoading.Text = "Betöltés folyamatban . . .";
            // 
            // pictureBox1
            // 
            pictureBox1.Image = (Image)resources.GetObject("pictureBox1.Image");
            pictureBox1.Location = new Point(600, 321);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new Size(561, 442);
            pictureBox1.SizeMode = PictureBoxSizeMode.StretchImage;
            pictureBox1.TabIndex = 1;
            pictureBox1.TabStop = false;
            // 
            // Form1
            // 
            AutoScaleDimensions = new SizeF(8F, 20F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1902, 1153);
            Controls.Add(panelLoading);
            Controls.Add(labelWarning);
            Controls.Add(webView21);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "Form1";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "App.example";
            WindowState = FormWindowState.Maximized;
            Load += Form1_Load;
            FormClosing += Form1_FormClosing;
            ((System.ComponentModel.ISupportInitialize)webView21).EndInit();
            panelLoading.ResumeLayout(false);
            panelLoading.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)pictureBox1).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        private Microsoft.Web.WebView2.WinForms.WebView2 webView21;
        private Microsoft.Web.WebView2.WinForms.WebView2 printView;
        private bool isLocalTest;    // false = szerver, true = local
        private Label labelWarning;
        private Panel panelLoading;
        private Label labelLoading;
        private PictureBox pictureBox1;
    }
}
