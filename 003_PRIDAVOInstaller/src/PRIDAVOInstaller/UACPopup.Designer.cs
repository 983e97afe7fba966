namespace PRIDAVOInstaller
{
    partial class UACPopup
    {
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
            labelQuestion = new System.Windows.Forms.Label();
            labelTitle = new System.Windows.Forms.Label();
            labelPath = new System.Windows.Forms.Label();
            textDescription = new System.Windows.Forms.TextBox();
            labelPublisher = new System.Windows.Forms.Label();
            labelValid = new System.Windows.Forms.Label();
            buttonYes = new System.Windows.Forms.Button();
            buttonNo = new System.Windows.Forms.Button();
            SuspendLayout();
            // 
            // labelQuestion
            // 
            labelQuestion.Location = new System.Drawing.Point(12, 9);
            labelQuestion.Name = "labelQuestion";
            labelQuestion.Size = new System.Drawing.Size(458, 20);
            labelQuestion.TabIndex = 0;
            labelQuestion.Text = "Do you want to install this add-on?";
            // 
            // labelTitle
            // 
            labelTitle.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold);
            labelTitle.Location = new System.Drawing.Point(12, 32);
            labelTitle.Name = "labelTitle";
            labelTitle.Size = new System.Drawing.Size(458, 24);
            labelTitle.TabIndex = 1;
            // 
            // labelPath
            // 
            labelPath.Location = new System.Drawing.Point(12, 58);
            labelPath.Name = "labelPath";
            labelPath.Size = new System.Drawing.Size(458, 20);
            labelPath.TabIndex = 2;
            // 
            // textDescription
            // 
            textDescription.Location = new System.Drawing.Point(12, 82);
            textDescription.Multiline = true;
            textDescription.Name = "textDescription";
            textDescription.ReadOnly = true;
            textDescription.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            textDescription.Size = new System.Drawing.Size(458, 160);
            textDescription.TabIndex = 3;
            textDescription.TabStop = false;
            // 
            // labelPublisher
            // 
            labelPublisher.Location = new System.Drawing.Point(12, 250);
            labelPublisher.Name = "labelPublisher";
            labelPublisher.Size = new System.Drawing.Size(458, 20);
            labelPublisher.TabIndex = 4;
            // 
            // labelValid
            // 
            labelValid.Location = new System.Drawing.Point(12, 272);
            labelValid.Name = "labelValid";
            labelValid.Size = new System.Drawing.Size(458, 20);
            labelValid.TabIndex = 5;
            // 
            // buttonYes
            // 
            buttonYes.DialogResult = System.Windows.Forms.DialogResult.Yes;
            buttonYes.Location = new System.Drawing.Point(314, 300);
            buttonYes.Name = "buttonYes";
            buttonYes.Size = new System.Drawing.Size(75, 25);
            buttonYes.TabIndex = 6;
            buttonYes.Text = "&Yes";
            // 
            // buttonNo
            // 
            buttonNo.DialogResult = System.Windows.Forms.DialogResult.No;
            buttonNo.Location = new System.Drawing.Point(395, 300);
            buttonNo.Name = "buttonNo";
            buttonNo.Size = new System.Drawing.Size(75, 25);
            buttonNo.TabIndex = 7;
            buttonNo.Text = "&No";
            // 
            // UACPopup
            // 
            AcceptButton = buttonYes;
            CancelButton = buttonNo;
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(482, 337);
            Controls.Add(labelQuestion);
            Controls.Add(labelTitle);
            Controls.Add(labelPath);
            Controls.Add(textDescription);
            Controls.Add(labelPublisher);
            Controls.Add(labelValid);
            Controls.Add(buttonYes);
            Controls.Add(buttonNo);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "UACPopup";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "Install add-on";
            ResumeLayout(false);
            PerformLayout();
        }
        private System.Windows.Forms.Label labelQuestion;
        private System.Windows.Forms.Label labelTitle;
        private System.Windows.Forms.Label labelPath;
        private System.Windows.Forms.TextBox textDescription;
        private System.Windows.Forms.Label labelPublisher;
        private System.Windows.Forms.Label labelValid;
        private System.Windows.Forms.Button buttonYes;
        private System.Windows.Forms.Button buttonNo;
        #endregion
    }
}
