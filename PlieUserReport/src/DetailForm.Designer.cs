namespace PlieUserReport
{
    partial class DetailForm
    {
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
            this.components = new System.ComponentModel.Container();
            this.labelSerialNumber = new System.Windows.Forms.Label();
            this.SerialNumberComboBox = new System.Windows.Forms.ComboBox();
            this.SerialNumberStatic = new System.Windows.Forms.Label();
            this.buttonBrowse = new System.Windows.Forms.Button();
            this.labelLastName = new System.Windows.Forms.Label();
            this.textBoxLastName = new System.Windows.Forms.TextBox();
            this.labelFirstName = new System.Windows.Forms.Label();
            this.textBoxFirstName = new System.Windows.Forms.TextBox();
            this.labelDOB = new System.Windows.Forms.Label();
            this.textBoxDob = new System.Windows.Forms.TextBox();
            this.labelHeight = new System.Windows.Forms.Label();
            this.textBoxHeight = new System.Windows.Forms.TextBox();
            this.labelWeight = new System.Windows.Forms.Label();
            this.textBoxWeight = new System.Windows.Forms.TextBox();
            this.labelSide = new System.Windows.Forms.Label();
            this.comboBoxSide = new System.Windows.Forms.ComboBox();
            this.labelCompany = new System.Windows.Forms.Label();
            this.textBoxCompany = new System.Windows.Forms.TextBox();
            this.labelPractitionerLastName = new System.Windows.Forms.Label();
            this.textBoxPractitionerLastName = new System.Windows.Forms.TextBox();
            this.labelPractitionerFirstName = new System.Windows.Forms.Label();
            this.textBoxPractitionerFirstName = new System.Windows.Forms.TextBox();
            this.labelStreet = new System.Windows.Forms.Label();
            this.textBoxStreet1 = new System.Windows.Forms.TextBox();
            this.labelCity = new System.Windows.Forms.Label();
            this.textBoxCity = new System.Windows.Forms.TextBox();
            this.labelState = new System.Windows.Forms.Label();
            this.textBoxState = new System.Windows.Forms.TextBox();
            this.labelZip = new System.Windows.Forms.Label();
            this.textBoxZip = new System.Windows.Forms.TextBox();
            this.labelChartType = new System.Windows.Forms.Label();
            this.comboBoxChartType = new System.Windows.Forms.ComboBox();
            this.labelInstructions = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.PrintBtn = new System.Windows.Forms.Button();
            this.ExitBtn = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.labelLastName);
            this.groupBox1.Controls.Add(this.textBoxLastName);
            this.groupBox1.Controls.Add(this.labelFirstName);
            this.groupBox1.Controls.Add(this.textBoxFirstName);
            this.groupBox1.Controls.Add(this.labelDOB);
            this.groupBox1.Controls.Add(this.textBoxDob);
            this.groupBox1.Controls.Add(this.labelHeight);
            this.groupBox1.Controls.Add(this.textBoxHeight);
            this.groupBox1.Controls.Add(this.labelWeight);
            this.groupBox1.Controls.Add(this.textBoxWeight);
            this.groupBox1.Controls.Add(this.labelSide);
            this.groupBox1.Controls.Add(this.comboBoxSide);
            this.groupBox1.Location = new System.Drawing.Point(12, 45);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(536, 115);
            this.groupBox1.TabIndex = 2;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Patient:";
            // 
            // labelLastName
            // 
            this.labelLastName.AutoSize = true;
            this.labelLastName.Location = new System.Drawing.Point(10, 26);
            this.labelLastName.Name = "labelLastName";
            this.labelLastName.Size = new System.Drawing.Size(95, 13);
            this.labelLastName.Text = "Last Name:";
            // 
            // textBoxLastName
            // 
            this.textBoxLastName.Location = new System.Drawing.Point(110, 22);
            this.textBoxLastName.Name = "textBoxLastName";
            this.textBoxLastName.Size = new System.Drawing.Size(150, 20);
            this.textBoxLastName.TabIndex = 0;
            this.textBoxLastName.TextChanged += new System.EventHandler(this.textBoxLastName_TextChanged);
            // 
            // labelFirstName
            // 
            this.labelFirstName.AutoSize = true;
            this.labelFirstName.Location = new System.Drawing.Point(280, 26);
            this.labelFirstName.Name = "labelFirstName";
            this.labelFirstName.Size = new System.Drawing.Size(95, 13);
            this.labelFirstName.Text = "First Name:";
            // 
            // textBoxFirstName
            // 
            this.textBoxFirstName.Location = new System.Drawing.Point(380, 22);
            this.textBoxFirstName.Name = "textBoxFirstName";
            this.textBoxFirstName.Size = new System.Drawing.Size(140, 20);
            this.textBoxFirstName.TabIndex = 1;
            // 
            // labelDOB
            // 
            this.labelDOB.AutoSize = true;
            this.labelDOB.Location = new System.Drawing.Point(10, 56);
            this.labelDOB.Name = "labelDOB";
            this.labelDOB.Size = new System.Drawing.Size(95, 13);
            this.labelDOB.Text = "Date of Birth:";
            // 
            // textBoxDob
            // 
            this.textBoxDob.Location = new System.Drawing.Point(110, 52);
            this.textBoxDob.Name = "textBoxDob";
            this.textBoxDob.Size = new System.Drawing.Size(150, 20);
            this.textBoxDob.TabIndex = 2;
            this.textBoxDob.TextChanged += new System.EventHandler(this.textBoxDob_TextChanged);
            // 
            // labelHeight
            // 
            this.labelHeight.AutoSize = true;
            this.labelHeight.Location = new System.Drawing.Point(280, 56);
            this.labelHeight.Name = "labelHeight";
            this.labelHeight.Size = new System.Drawing.Size(95, 13);
            this.labelHeight.Text = "Height:";
            // 
            // textBoxHeight
            // 
            this.textBoxHeight.Location = new System.Drawing.Point(380, 52);
            this.textBoxHeight.Name = "textBoxHeight";
            this.textBoxHeight.Size = new System.Drawing.Size(140, 20);
            this.textBoxHeight.TabIndex = 3;
            // 
            // labelWeight
            // 
            this.labelWeight.AutoSize = true;
            this.labelWeight.Location = new System.Drawing.Point(10, 86);
            this.labelWeight.Name = "labelWeight";
            this.labelWeight.Size = new System.Drawing.Size(95, 13);
            this.labelWeight.Text = "Weight:";
            // 
            // textBoxWeight
            // 
            this.textBoxWeight.Location = new System.Drawing.Point(110, 82);
            this.textBoxWeight.Name = "textBoxWeight";
            this.textBoxWeight.Size = new System.Drawing.Size(150, 20);
            this.textBoxWeight.TabIndex = 4;
            // 
            // labelSide
            // 
            this.labelSide.AutoSize = true;
            this.labelSide.Location = new System.Drawing.Point(280, 86);
            this.labelSide.Name = "labelSide";
            this.labelSide.Size = new System.Drawing.Size(95, 13);
            this.labelSide.Text = "Side";
            // 
            // comboBoxSide
            // 
            this.comboBoxSide.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxSide.FormattingEnabled = true;
            this.comboBoxSide.Location = new System.Drawing.Point(380, 82);
            this.comboBoxSide.Name = "comboBoxSide";
            this.comboBoxSide.Size = new System.Drawing.Size(140, 21);
            this.comboBoxSide.TabIndex = 5;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.labelCompany);
            this.groupBox2.Controls.Add(this.textBoxCompany);
            this.groupBox2.Controls.Add(this.labelPractitionerLastName);
            this.groupBox2.Controls.Add(this.textBoxPractitionerLastName);
            this.groupBox2.Controls.Add(this.labelPractitionerFirstName);
            this.groupBox2.Controls.Add(this.textBoxPractitionerFirstName);
            this.groupBox2.Controls.Add(this.labelStreet);
            this.groupBox2.Controls.Add(this.textBoxStreet1);
            this.groupBox2.Controls.Add(this.labelCity);
            this.groupBox2.Controls.Add(this.textBoxCity);
            this.groupBox2.Controls.Add(this.labelState);
            this.groupBox2.Controls.Add(this.textBoxState);
            this.groupBox2.Controls.Add(this.labelZip);
            this.groupBox2.Controls.Add(this.textBoxZip);
            this.groupBox2.Location = new System.Drawing.Point(12, 170);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(536, 150);
            this.groupBox2.TabIndex = 3;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Practitioner:";
            // 
            // labelCompany
            // 
            this.labelCompany.AutoSize = true;
            this.labelCompany.Location = new System.Drawing.Point(10, 26);
            this.labelCompany.Name = "labelCompany";
            this.labelCompany.Size = new System.Drawing.Size(95, 13);
            this.labelCompany.Text = "Company:";
            // 
            // textBoxCompany
            // 
            this.textBoxCompany.Location = new System.Drawing.Point(110, 22);
            this.textBoxCompany.Name = "textBoxCompany";
            this.textBoxCompany.Size = new System.Drawing.Size(410, 20);
            this.textBoxCompany.TabIndex = 0;
            // 
            // labelPractitionerLastName
            // 
            this.labelPractitionerLastName.AutoSize = true;
            this.labelPractitionerLastName.Location = new System.Drawing.Point(10, 56);
            this.labelPractitionerLastName.Name = "labelPractitionerLastName";
            this.labelPractitionerLastName.Size = new System.Drawing.Size(95, 13);
            this.labelPractitionerLastName.Text = "Last Name:";
            // 
            // textBoxPractitionerLastName
            // 
            this.textBoxPractitionerLastName.Location = new System.Drawing.Point(110, 52);
            this.textBoxPractitionerLastName.Name = "textBoxPractitionerLastName";
            this.textBoxPractitionerLastName.Size = new System.Drawing.Size(150, 20);
            this.textBoxPractitionerLastName.TabIndex = 1;
            // 
            // labelPractitionerFirstName
            // 
            this.labelPractitionerFirstName.AutoSize = true;
            this.labelPractitionerFirstName.Location = new System.Drawing.Point(280, 56);
            this.labelPractitionerFirstName.Name = "labelPractitionerFirstName";
            this.labelPractitionerFirstName.Size = new System.Drawing.Size(95, 13);
            this.labelPractitionerFirstName.Text = "First Name:";
            // 
            // textBoxPractitionerFirstName
            // 
            this.textBoxPractitionerFirstName.Location = new System.Drawing.Point(380, 52);
            this.textBoxPractitionerFirstName.Name = "textBoxPractitionerFirstName";
            this.textBoxPractitionerFirstName.Size = new System.Drawing.Size(140, 20);
            this.textBoxPractitionerFirstName.TabIndex = 2;
            // 
            // labelStreet
            // 
            this.labelStreet.AutoSize = true;
            this.labelStreet.Location = new System.Drawing.Point(10, 86);
            this.labelStreet.Name = "labelStreet";
            this.labelStreet.Size = new System.Drawing.Size(95, 13);
            this.labelStreet.Text = "Street:";
            // 
            // textBoxStreet1
            // 
            this.textBoxStreet1.Location = new System.Drawing.Point(110, 82);
            this.textBoxStreet1.Name = "textBoxStreet1";
            this.textBoxStreet1.Size = new System.Drawing.Size(410, 20);
            this.textBoxStreet1.TabIndex = 3;
            // 
            // labelCity
            // 
            this.labelCity.AutoSize = true;
            this.labelCity.Location = new System.Drawing.Point(10, 116);
            this.labelCity.Name = "labelCity";
            this.labelCity.Size = new System.Drawing.Size(95, 13);
            this.labelCity.Text = "City:";
            // 
            // textBoxCity
            // 
            this.textBoxCity.Location = new System.Drawing.Point(110, 112);
            this.textBoxCity.Name = "textBoxCity";
            this.textBoxCity.Size = new System.Drawing.Size(150, 20);
            this.textBoxCity.TabIndex = 4;
            // 
            // labelState
            // 
            this.labelState.AutoSize = true;
            this.labelState.Location = new System.Drawing.Point(280, 116);
            this.labelState.Name = "labelState";
            this.labelState.Size = new System.Drawing.Size(45, 13);
            this.labelState.Text = "State:";
            // 
            // textBoxState
            // 
            this.textBoxState.Location = new System.Drawing.Point(330, 112);
            this.textBoxState.Name = "textBoxState";
            this.textBoxState.Size = new System.Drawing.Size(50, 20);
            this.textBoxState.TabIndex = 5;
            // 
            // labelZip
            // 
            this.labelZip.AutoSize = true;
            this.labelZip.Location = new System.Drawing.Point(400, 116);
            this.labelZip.Name = "labelZip";
            this.labelZip.Size = new System.Drawing.Size(35, 13);
            this.labelZip.Text = "Zip:";
            // 
            // textBoxZip
            // 
            this.textBoxZip.Location = new System.Drawing.Point(440, 112);
            this.textBoxZip.Name = "textBoxZip";
            this.textBoxZip.Size = new System.Drawing.Size(80, 20);
            this.textBoxZip.TabIndex = 6;
            // 
            // labelSerialNumber
            // 
            this.labelSerialNumber.AutoSize = true;
            this.labelSerialNumber.Location = new System.Drawing.Point(12, 16);
            this.labelSerialNumber.Name = "labelSerialNumber";
            this.labelSerialNumber.Size = new System.Drawing.Size(110, 13);
            this.labelSerialNumber.Text = "Serial Number:";
            // 
            // SerialNumberComboBox
            // 
            this.SerialNumberComboBox.FormattingEnabled = true;
            this.SerialNumberComboBox.Location = new System.Drawing.Point(130, 12);
            this.SerialNumberComboBox.Name = "SerialNumberComboBox";
            this.SerialNumberComboBox.Size = new System.Drawing.Size(200, 21);
            this.SerialNumberComboBox.TabIndex = 0;
            // 
            // SerialNumberStatic
            // 
            this.SerialNumberStatic.AutoSize = true;
            this.SerialNumberStatic.Location = new System.Drawing.Point(130, 16);
            this.SerialNumberStatic.Name = "SerialNumberStatic";
            this.SerialNumberStatic.Size = new System.Drawing.Size(0, 13);
            this.SerialNumberStatic.Text = "";
            // 
            // buttonBrowse
            // 
            this.buttonBrowse.Location = new System.Drawing.Point(458, 10);
            this.buttonBrowse.Name = "buttonBrowse";
            this.buttonBrowse.Size = new System.Drawing.Size(90, 25);
            this.buttonBrowse.TabIndex = 1;
            this.buttonBrowse.Text = "Browse...";
            this.buttonBrowse.UseVisualStyleBackColor = true;
            // 
            // labelChartType
            // 
            this.labelChartType.AutoSize = true;
            this.labelChartType.Location = new System.Drawing.Point(12, 329);
            this.labelChartType.Name = "labelChartType";
            this.labelChartType.Size = new System.Drawing.Size(110, 13);
            this.labelChartType.Text = "Chart Type";
            this.labelChartType.Visible = false;
            // 
            // comboBoxChartType
            // 
            this.comboBoxChartType.FormattingEnabled = true;
            this.comboBoxChartType.Location = new System.Drawing.Point(130, 325);
            this.comboBoxChartType.Name = "comboBoxChartType";
            this.comboBoxChartType.Size = new System.Drawing.Size(200, 21);
            this.comboBoxChartType.TabIndex = 4;
            // 
            // labelInstructions
            // 
            this.labelInstructions.Location = new System.Drawing.Point(12, 355);
            this.labelInstructions.Name = "labelInstructions";
            this.labelInstructions.Size = new System.Drawing.Size(536, 60);
            this.labelInstructions.Text = "";
            // 
            // label1
            // 
            this.label1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.label1.Location = new System.Drawing.Point(12, 425);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(536, 2);
            this.label1.Text = "";
            // 
            // PrintBtn
            // 
            this.PrintBtn.Location = new System.Drawing.Point(362, 437);
            this.PrintBtn.Name = "PrintBtn";
            this.PrintBtn.Size = new System.Drawing.Size(90, 28);
            this.PrintBtn.TabIndex = 5;
            this.PrintBtn.Text = "Print";
            this.PrintBtn.UseVisualStyleBackColor = true;
            this.PrintBtn.Click += new System.EventHandler(this.button1_Click);
            // 
            // ExitBtn
            // 
            this.ExitBtn.Location = new System.Drawing.Point(458, 437);
            this.ExitBtn.Name = "ExitBtn";
            this.ExitBtn.Size = new System.Drawing.Size(90, 28);
            this.ExitBtn.TabIndex = 6;
            this.ExitBtn.Text = "Exit";
            this.ExitBtn.UseVisualStyleBackColor = true;
            this.ExitBtn.Click += new System.EventHandler(this.button2_Click);
            // 
            // DetailForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(560, 477);
            this.Controls.Add(this.ExitBtn);
            this.Controls.Add(this.PrintBtn);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.labelInstructions);
            this.Controls.Add(this.comboBoxChartType);
            this.Controls.Add(this.labelChartType);
            this.Controls.Add(this.buttonBrowse);
            this.Controls.Add(this.SerialNumberStatic);
            this.Controls.Add(this.SerialNumberComboBox);
            this.Controls.Add(this.labelSerialNumber);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DetailForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Cadence Report";
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
