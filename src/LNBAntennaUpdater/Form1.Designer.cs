namespace LNBAntennaUpdater
{
	partial class Form1
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		private System.Windows.Forms.Panel panel1;
		private System.Windows.Forms.Button buttonBack;
		private System.Windows.Forms.Button buttonNext;
		private System.Windows.Forms.Button buttonCancel;
		private System.Windows.Forms.Panel panel2;
		private System.Windows.Forms.RichTextBox textBox2;
		private System.Windows.Forms.Label labelInfo;
		private System.Windows.Forms.Label labelHeadline;
		private System.Windows.Forms.CheckBox checkBoxReadInfo;
		private System.Windows.Forms.Label labelFileName;
		private System.Windows.Forms.TextBox textBoxFileName;
		private System.Windows.Forms.Button buttonBrowse;
		private System.Windows.Forms.ProgressBar progressBarUpdate;
		private System.Windows.Forms.Label labelUpdate;
		private System.Windows.Forms.Label labelUpdateResult;

		/// <summary>
		/// Clean up any resources being used.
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
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
			this.panel1 = new System.Windows.Forms.Panel();
			this.labelUpdateResult = new System.Windows.Forms.Label();
			this.labelUpdate = new System.Windows.Forms.Label();
			this.labelFileName = new System.Windows.Forms.Label();
			this.buttonBrowse = new System.Windows.Forms.Button();
			this.checkBoxReadInfo = new System.Windows.Forms.CheckBox();
			this.progressBarUpdate = new System.Windows.Forms.ProgressBar();
			this.textBoxFileName = new System.Windows.Forms.TextBox();
			this.textBox2 = new System.Windows.Forms.RichTextBox();
			this.buttonBack = new System.Windows.Forms.Button();
			this.buttonNext = new System.Windows.Forms.Button();
			this.buttonCancel = new System.Windows.Forms.Button();
			this.panel2 = new System.Windows.Forms.Panel();
			this.labelInfo = new System.Windows.Forms.Label();
			this.labelHeadline = new System.Windows.Forms.Label();
			this.panel1.SuspendLayout();
			this.panel2.SuspendLayout();
			this.SuspendLayout();
			// 
			// panel1
			// 
			this.panel1.BackColor = System.Drawing.SystemColors.ButtonHighlight;
			this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.panel1.Controls.Add(this.labelUpdateResult);
			this.panel1.Controls.Add(this.labelUpdate);
			this.panel1.Controls.Add(this.labelFileName);
			this.panel1.Controls.Add(this.buttonBrowse);
			this.panel1.Controls.Add(this.checkBoxReadInfo);
			this.panel1.Controls.Add(this.progressBarUpdate);
			this.panel1.Controls.Add(this.textBoxFileName);
			this.panel1.Controls.Add(this.textBox2);
			this.panel1.Location = new System.Drawing.Point(-10, 67);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(561, 241);
			this.panel1.TabIndex = 3;
			// 
			// labelUpdateResult
			// 
			this.labelUpdateResult.AutoSize = true;
			this.labelUpdateResult.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.labelUpdateResult.Location = new System.Drawing.Point(34, 84);
			this.labelUpdateResult.Name = "labelUpdateResult";
			this.labelUpdateResult.Size = new System.Drawing.Size(160, 13);
			this.labelUpdateResult.TabIndex = 7;
			this.labelUpdateResult.Text = "Programming Flash Memory";
			this.labelUpdateResult.Visible = false;
			// 
			// labelUpdate
			// 
			this.labelUpdate.AutoSize = true;
			this.labelUpdate.Location = new System.Drawing.Point(19, 26);
			this.labelUpdate.Name = "labelUpdate";
			this.labelUpdate.Size = new System.Drawing.Size(148, 13);
			this.labelUpdate.TabIndex = 6;
			this.labelUpdate.Text = "Programming Flash Memory ...";
			// 
			// labelFileName
			// 
			this.labelFileName.AutoSize = true;
			this.labelFileName.Location = new System.Drawing.Point(31, 30);
			this.labelFileName.Name = "labelFileName";
			this.labelFileName.Size = new System.Drawing.Size(57, 13);
			this.labelFileName.TabIndex = 4;
			this.labelFileName.Text = "File Name:";
			this.labelFileName.Visible = false;
			// 
			// buttonBrowse
			// 
			this.buttonBrowse.Location = new System.Drawing.Point(456, 47);
			this.buttonBrowse.Name = "buttonBrowse";
			this.buttonBrowse.Size = new System.Drawing.Size(75, 23);
			this.buttonBrowse.TabIndex = 2;
			this.buttonBrowse.Text = "Browse...";
			this.buttonBrowse.UseVisualStyleBackColor = true;
			this.buttonBrowse.Visible = false;
			this.buttonBrowse.Click += new System.EventHandler(this.buttonBrowse_Click);
			// 
			// checkBoxReadInfo
			// 
			this.checkBoxReadInfo.AutoSize = true;
			this.checkBoxReadInfo.Location = new System.Drawing.Point(20, 214);
			this.checkBoxReadInfo.Name = "checkBoxReadInfo";
			this.checkBoxReadInfo.Size = new System.Drawing.Size(172, 17);
			this.checkBoxReadInfo.TabIndex = 1;
			this.checkBoxReadInfo.Text = "I\'ve read the information above";
			this.checkBoxReadInfo.UseVisualStyleBackColor = true;
			this.checkBoxReadInfo.CheckedChanged += new System.EventHandler(this.checkBoxReadInfo_CheckedChanged);
			// 
			// progressBarUpdate
			// 
			this.progressBarUpdate.Location = new System.Drawing.Point(22, 46);
			this.progressBarUpdate.Name = "progressBarUpdate";
			this.progressBarUpdate.Size = new System.Drawing.Size(418, 23);
			this.progressBarUpdate.TabIndex = 5;
			// 
			// textBoxFileName
			// 
			this.textBoxFileName.Location = new System.Drawing.Point(37, 49);
			this.textBoxFileName.Name = "textBoxFileName";
			this.textBoxFileName.ReadOnly = true;
			this.textBoxFileName.Size = new System.Drawing.Size(403, 20);
			this.textBoxFileName.TabIndex = 3;
			this.textBoxFileName.Visible = false;
			// 
			// textBox2
			// 
			this.textBox2.BackColor = System.Drawing.SystemColors.ButtonHighlight;
			this.textBox2.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.textBox2.Cursor = System.Windows.Forms.Cursors.Default;
			this.textBox2.DetectUrls = false;
			this.textBox2.Location = new System.Drawing.Point(20, 9);
			this.textBox2.Name = "textBox2";
			this.textBox2.ReadOnly = true;
			this.textBox2.ShortcutsEnabled = false;
			this.textBox2.Size = new System.Drawing.Size(526, 199);
			this.textBox2.TabIndex = 0;
			this.textBox2.TabStop = false;
			this.textBox2.Text = "";
			this.textBox2.Visible = false;
			this.textBox2.SelectionChanged += new System.EventHandler(this.textBox2_SelectionChanged);
			// 
			// buttonBack
			// 
			this.buttonBack.Enabled = false;
			this.buttonBack.Location = new System.Drawing.Point(276, 323);
			this.buttonBack.Name = "buttonBack";
			this.buttonBack.Size = new System.Drawing.Size(75, 23);
			this.buttonBack.TabIndex = 4;
			this.buttonBack.Text = "< Back";
			this.buttonBack.UseVisualStyleBackColor = true;
			this.buttonBack.Click += new System.EventHandler(this.back_Click);
			// 
			// buttonNext
			// 
			this.buttonNext.Location = new System.Drawing.Point(357, 323);
			this.buttonNext.Name = "buttonNext";
			this.buttonNext.Size = new System.Drawing.Size(75, 23);
			this.buttonNext.TabIndex = 5;
			this.buttonNext.Text = "Next >";
			this.buttonNext.UseVisualStyleBackColor = true;
			this.buttonNext.Click += new System.EventHandler(this.Next_Click);
			// 
			// buttonCancel
			// 
			this.buttonCancel.Location = new System.Drawing.Point(463, 323);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(75, 23);
			this.buttonCancel.TabIndex = 6;
			this.buttonCancel.Text = "Cancel";
			this.buttonCancel.UseVisualStyleBackColor = true;
			this.buttonCancel.Click += new System.EventHandler(this.Cancel_Click);
			// 
			// panel2
			// 
			this.panel2.BackColor = System.Drawing.SystemColors.Control;
			this.panel2.Controls.Add(this.labelInfo);
			this.panel2.Controls.Add(this.labelHeadline);
			this.panel2.Location = new System.Drawing.Point(-13, -9);
			this.panel2.Name = "panel2";
			this.panel2.Size = new System.Drawing.Size(695, 81);
			this.panel2.TabIndex = 7;
			// 
			// labelInfo
			// 
			this.labelInfo.AutoSize = true;
			this.labelInfo.Location = new System.Drawing.Point(49, 46);
			this.labelInfo.Name = "labelInfo";
			this.labelInfo.Size = new System.Drawing.Size(224, 13);
			this.labelInfo.TabIndex = 1;
			this.labelInfo.Text = "Please read the following information carefully.";
			// 
			// labelHeadline
			// 
			this.labelHeadline.AutoSize = true;
			this.labelHeadline.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.labelHeadline.Location = new System.Drawing.Point(24, 24);
			this.labelHeadline.Name = "labelHeadline";
			this.labelHeadline.Size = new System.Drawing.Size(62, 13);
			this.labelHeadline.TabIndex = 0;
			this.labelHeadline.Text = "Attention!";
			// 
			// Form1
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(550, 358);
			this.Controls.Add(this.panel2);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.buttonNext);
			this.Controls.Add(this.buttonBack);
			this.Controls.Add(this.panel1);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "Form1";
			this.Text = "Jalvanor Firmware Update";
			this.panel1.ResumeLayout(false);
			this.panel1.PerformLayout();
			this.panel2.ResumeLayout(false);
			this.panel2.PerformLayout();
			this.ResumeLayout(false);

		}

		#endregion
	}
}
