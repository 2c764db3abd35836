namespace TalriVia {
    partial class ActiveMessageDialog
    {
        private System.Drawing.Bitmap bm;


        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if(disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            LoginGroupBox = new System.Windows.Forms.GroupBox();
            panel1 = new System.Windows.Forms.Panel();
            MessageListView = new System.Windows.Forms.ListView();
            columnHeader1 = new System.Windows.Forms.ColumnHeader();
            columnHeader2 = new System.Windows.Forms.ColumnHeader();
            label1 = new System.Windows.Forms.Label();
            panel2 = new System.Windows.Forms.Panel();
            icon_pb = new System.Windows.Forms.PictureBox();
            AddToButton = new System.Windows.Forms.Button();
            MyCancelButton = new System.Windows.Forms.Button();
            SaveDocButton = new System.Windows.Forms.Button();
            CreateButton = new System.Windows.Forms.Button();
            LoginGroupBox.SuspendLayout();
            panel1.SuspendLayout();
            panel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(icon_pb)).BeginInit();
            SuspendLayout();
            // 
            // LoginGroupBox
            // 
            LoginGroupBox.Controls.Add(panel1);
            LoginGroupBox.Controls.Add(panel2);
            LoginGroupBox.Location = new System.Drawing.Point(12, 12);
            LoginGroupBox.Name = "LoginGroupBox";
            LoginGroupBox.Size = new System.Drawing.Size(642, 224);
            LoginGroupBox.TabIndex = 0;
            LoginGroupBox.TabStop = false;
            LoginGroupBox.Text = "Add To or Create New Fax Message";
            // 
            // panel1
            // 
            panel1.Controls.Add(MessageListView);
            panel1.Controls.Add(label1);
            panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            panel1.Location = new System.Drawing.Point(61, 18);
            panel1.Name = "panel1";
            panel1.Padding = new System.Windows.Forms.Padding(8);
            panel1.Size = new System.Drawing.Size(578, 203);
            panel1.TabIndex = 6;
            // 
            // MessageListView
            // 
            MessageListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] { columnHeader1, columnHeader2 });
            MessageListView.FullRowSelect = true;
            MessageListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            MessageListView.HideSelection = false;
            MessageListView.Location = new System.Drawing.Point(12, 64);
            MessageListView.MultiSelect = false;
            MessageListView.Name = "MessageListView";
            MessageListView.Size = new System.Drawing.Size(555, 128);
            MessageListView.TabIndex = 1;
            MessageListView.UseCompatibleStateImageBehavior = false;
            MessageListView.View = System.Windows.Forms.View.Details;
            MessageListView.SelectedIndexChanged += MessageListView_SelectedIndexChanged;
            MessageListView.DoubleClick += MessageListView_DoubleClick;
            // 
            // columnHeader1
            // 
            columnHeader1.Text = "Start Time";
            columnHeader1.Width = 150;
            // 
            // columnHeader2
            // 
            columnHeader2.Text = "Subject";
            columnHeader2.Width = 300;
            // 
            // label1
            // 
            label1.Dock = System.Windows.Forms.DockStyle.Top;
            label1.Location = new System.Drawing.Point(8, 8);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(562, 42);
            label1.TabIndex = 0;
            label1.Text = "One or more messages are currently being prepared.  You can add this document to a message, or create a new message.";
            // 
            // panel2
            // 
            panel2.Controls.Add(icon_pb);
            panel2.Dock = System.Windows.Forms.DockStyle.Left;
            panel2.Location = new System.Drawing.Point(3, 18);
            panel2.Name = "panel2";
            panel2.Size = new System.Drawing.Size(58, 203);
            panel2.TabIndex = 7;
            // 
            // icon_pb
            // 
            icon_pb.Dock = System.Windows.Forms.DockStyle.Top;
            icon_pb.Location = new System.Drawing.Point(0, 0);
            icon_pb.Name = "icon_pb";
            icon_pb.Size = new System.Drawing.Size(58, 50);
            icon_pb.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            icon_pb.TabIndex = 5;
            icon_pb.TabStop = false;
            // 
            // AddToButton
            // 
            AddToButton.Enabled = false;
            AddToButton.Location = new System.Drawing.Point(30, 244);
            AddToButton.Name = "AddToButton";
            AddToButton.Size = new System.Drawing.Size(157, 25);
            AddToButton.TabIndex = 1;
            AddToButton.Text = "Add To Message";
            AddToButton.UseCompatibleTextRendering = true;
            AddToButton.UseVisualStyleBackColor = true;
            AddToButton.Click += MyOKButton_Click;
            // 
            // MyCancelButton
            // 
            MyCancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            MyCancelButton.Location = new System.Drawing.Point(388, 244);
            MyCancelButton.Name = "MyCancelButton";
            MyCancelButton.Size = new System.Drawing.Size(86, 25);
            MyCancelButton.TabIndex = 2;
            MyCancelButton.Text = "Cancel";
            MyCancelButton.UseCompatibleTextRendering = true;
            MyCancelButton.UseVisualStyleBackColor = true;
            MyCancelButton.Click += MyCancelButton_Click;
            // 
            // SaveDocButton
            // 
            SaveDocButton.Location = new System.Drawing.Point(491, 244);
            SaveDocButton.Name = "SaveDocButton";
            SaveDocButton.Size = new System.Drawing.Size(146, 25);
            SaveDocButton.TabIndex = 4;
            SaveDocButton.Text = "Save Document...";
            SaveDocButton.UseCompatibleTextRendering = true;
            SaveDocButton.UseVisualStyleBackColor = true;
            SaveDocButton.Click += SaveDocButton_Click;
            // 
            // CreateButton
            // 
            CreateButton.Location = new System.Drawing.Point(203, 244);
            CreateButton.Name = "CreateButton";
            CreateButton.Size = new System.Drawing.Size(170, 25);
            CreateButton.TabIndex = 5;
            CreateButton.Text = "Create New Message";
            CreateButton.UseCompatibleTextRendering = true;
            CreateButton.UseVisualStyleBackColor = true;
            CreateButton.Click += CreateButton_Click;
            // 
            // ActiveMessageDialog
            // 
            AcceptButton = AddToButton;
            AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            CancelButton = MyCancelButton;
            ClientSize = new System.Drawing.Size(666, 279);
            Controls.Add(CreateButton);
            Controls.Add(SaveDocButton);
            Controls.Add(MyCancelButton);
            Controls.Add(AddToButton);
            Controls.Add(LoginGroupBox);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "ActiveMessageDialog";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = ".";
            TopMost = true;
            FormClosing += ActiveMessageDialog_FormClosing;
            Shown += ActiveMessageDialog_Shown;
            LoginGroupBox.ResumeLayout(false);
            panel1.ResumeLayout(false);
            panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(icon_pb)).EndInit();
            ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.GroupBox LoginGroupBox;
        private System.Windows.Forms.Button AddToButton;
        private System.Windows.Forms.Button MyCancelButton;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.PictureBox icon_pb;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Button SaveDocButton;
        private System.Windows.Forms.ListView MessageListView;
        private System.Windows.Forms.Button CreateButton;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
    }
}
