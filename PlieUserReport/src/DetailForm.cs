/*
 * A Windows Forms dialog that collects patient and practitioner details, lets the user choose a
 * session folder of walking recordings, and prints a one-page cadence report from it. The
 * constructor fills the practitioner fields from a settings XML file and works out the data folder
 * from a registry value. Public Set methods take the localized label, message and report strings.
 * Choosing a session runs a check for slow, self-selected and fast recordings, which fails when
 * more than one is absent. Printing loads each recording that is present through PlieFile and
 * draws a header, a patient column, a practitioner column, and figures with a column chart for
 * each walking speed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;

namespace PlieUserReport
{
    public partial class DetailForm : Form
    {
        #region Members

        /// <summary>
        /// Set by CheckForMissingTripletFiles for the folder it last checked; true means no file in
        /// that folder matched that speed's pattern.
        /// </summary>
        public bool bMissingFastWalkingFile, bMissingSelfWalkingFile, bMissingSlowWalkingFile;
        /// <summary>
        /// Number of speeds with no matching file, from 0 to 3; more than one makes the check fail.
        /// </summary>
        public int nMissingWalkingFiles;

        public string caption;
        public string cultureCode, chartType;
        /// <summary>
        /// Per-stride values from PlieFile.Load for each speed. PrintWalk treats each value as
        /// strides per minute: it sums 60 divided by each value to get seconds and scales the chart
        /// columns by it.
        /// </summary>
        public List<double> dataFast, dataSelf, dataSlow;
        public List<int> chartableFast, chartableSelf, chartableSlow;
        /// <summary>
        /// Last write time of the first recording loaded during a print; bRecordDT says whether one
        /// was loaded, and the Recorded line is printed only then.
        /// </summary>
        public DateTime recordedDT;
        public bool bRecordDT;

        /// <summary>
        /// A file name stays null when a speed has no recording or its recording fails to load, and
        /// that null makes printing skip the speed.
        /// </summary>
        public string fileNameSlow, fileNameSelf, fileNameFast, filePathSlow, filePathSelf, filePathFast;
        /// <summary>
        /// Stride count from each file; the report prints it as strides and doubles it to give
        /// steps.
        /// </summary>
        public int stepsSlow, stepsSelf, stepsFast;

        /// <summary>
        /// lastName, dob and side are kept current by change handlers; the other fields are copied
        /// from their text boxes when printing starts.
        /// </summary>
        public string serialNumber, lastName, firstName, dob, height, weight, side,
            company, practitionerFirstName, practitionerLastName, street1, city, state, zip;

        /// <summary>
        /// Report text read when a page is drawn; pageTwoText is a format string that takes a date
        /// in slot 0 and a time in slot 1.
        /// </summary>
        public string pageOneText, pageTwoText, printed, recorded, patient, practitioner, slowWalking, normalWalking,
            fastWalking, reportTitle, seconds, totalStridesInFile, totalStepsDuringWalk, avgStepsPerMinuteBothSides,
            avgStepsPerMinute;

        /// <summary>
        /// sCadenceReport is the caption of every message box and the print document name; the
        /// others are message and dialog texts.
        /// </summary>
        public string sCadenceReport, sDateRecorded, sLeft, sRight, sSelectTheSessionFolder,
            sRecordings, sSlowFileMissing, sNormalFileMissing, sFastFileMissing,
            sTwoFilesRequired, sEnterPatientInfo;

        /// <summary>
        /// plieDir is the folder that holds the session folders and sessionDir is the chosen
        /// session. DisplaySerialNumberStatic expects sessionDir to be a bare folder name on entry
        /// and replaces it with the full path.
        /// </summary>
        public string sessionDir, plieDir;

        private IContainer components;
        private Label labelLastName;
        private Label labelDOB;
        private TextBox textBoxLastName;
        private TextBox textBoxDob;
        private Button PrintBtn;
        private Button ExitBtn;
        private Label labelSerialNumber;
        private Label SerialNumberStatic;
        private ComboBox SerialNumberComboBox;
        private GroupBox groupBox1;
        private GroupBox groupBox2;
        private TextBox textBoxWeight;
        private TextBox textBoxHeight;
        private ComboBox comboBoxSide;
        private Label labelSide;
        private Label labelHeight;
        private Label labelWeight;
        private Label labelCompany;
        private TextBox textBoxFirstName;
        private Label labelFirstName;
        private TextBox textBoxPractitionerFirstName;
        private TextBox textBoxPractitionerLastName;
        private Label labelPractitionerFirstName;
        private Label labelPractitionerLastName;
        private TextBox textBoxCompany;
        private Label labelZip;
        private Label labelCity;
        private Label labelState;
        private Label labelStreet;
        private TextBox textBoxZip;
        private TextBox textBoxState;
        private TextBox textBoxCity;
        private TextBox textBoxStreet1;
        private Label labelChartType;
        private ComboBox comboBoxChartType;
        private Button buttonBrowse;
        public Label labelInstructions;
        private Label label1;
        #endregion

        /// <summary>
        /// The culture code is stored and, in this constructor, only decides whether the State
        /// field is shown.
        /// </summary>
        public DetailForm(string cc)
        {
            // The fixed single border stops the user from resizing the form.
            FormBorderStyle = FormBorderStyle.FixedSingle;

            cultureCode = cc;
            // InitializeComponent creates the controls, so it must run before any handler is
            // attached or any control is touched below.
            InitializeComponent();
            FormClosing += new FormClosingEventHandler(DetailForm_FormClosing);
            SerialNumberStatic.Visible = false;
            SerialNumberComboBox.Visible = false;
            SerialNumberComboBox.SelectedValueChanged += new EventHandler(SerialNumberComboBox_SelectedValueChanged);
            comboBoxSide.SelectedValueChanged += new EventHandler(comboBoxSide_SelectedValueChanged);
            comboBoxChartType.SelectedValueChanged += new EventHandler(comboBoxChartType_SelectedValueChanged);
            buttonBrowse.Click += new EventHandler(buttonBrowse_Click);
            // Print stays disabled until a session passes the missing-file check through one of
            // the selection paths.
            PrintBtn.Enabled = false;
            if (cc != "en-US")      //United States only
            {
                textBoxState.Visible = false;
                labelState.Visible = false;
            }

            string sFile, myDocumentsPath;
            // The settings file sits in a PlieWizard folder under the common documents folder;
            // without it the fields keep their designer values.
            myDocumentsPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
            sFile = myDocumentsPath + @"\" + "PlieWizard" + @"\" + "Plie-settings.xml";
            if (File.Exists(sFile))
            {
                XmlReader r = XmlReader.Create(sFile);
                while (r.Read())
                {
                    // Each Settings element overwrites the fields. A missing attribute gives null
                    // from GetAttribute, which empties the matching text box.
                    if (r.NodeType == XmlNodeType.Element)
                        if (r.Name == "Settings")
                        {
                            this.company = r.GetAttribute("Company");
                            textBoxCompany.Text = this.company;
                            this.practitionerLastName = r.GetAttribute("PractitionerLastName");
                            textBoxPractitionerLastName.Text = this.practitionerLastName;
                            this.practitionerFirstName = r.GetAttribute("PractitionerFirstName");
                            textBoxPractitionerFirstName.Text = this.practitionerFirstName;
                            this.street1 = r.GetAttribute("Street1");
                            textBoxStreet1.Text = this.street1;
                            this.city = r.GetAttribute("City");
                            textBoxCity.Text = this.city;
                            this.state = r.GetAttribute("State");
                            textBoxState.Text = this.state;
                            this.zip = r.GetAttribute("Zip");
                            textBoxZip.Text = this.zip;
                            this.chartType = r.GetAttribute("ChartType");
                            comboBoxChartType.Text = this.chartType;
                        }
                }
                r.Close();
            }
            // This overrides the chart type read from the settings and hides the chooser, so
            // Columns-2D is the only chart drawn.
            this.chartType = "Columns-2D";
            comboBoxChartType.Visible = false;

            // Any exception thrown while reading the registry or creating the folder is caught
            // here, and plieDir keeps its value.
            try
            {
                Object foundDataDir;

                // A missing value gives null and falls back to the public documents folder. An
                // empty string uses the common documents folder instead, and any other value has
                // "PlieWizard" appended to it.
                foundDataDir = Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\ IxsaLor\\Plie_Control\\Data", "UserDataDirectory", null);
                if (foundDataDir == null)
                {
                    // Only this branch creates the folder; the other two branches just set the
                    // path.
                    Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + @"\PlieWizard");
                    this.plieDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + @"\PlieWizard";
                }
                else if ((foundDataDir as string) == "")
                {
                    string plieDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + @"\" + "PlieWizard";
                    // On major version 6 or later, PlieWizard is moved up to sit beside the common
                    // documents folder. For example, a common documents folder D:\Shared\Docs
                    // gives D:\Shared\PlieWizard.
                    if (Environment.OSVersion.Version.Major >= 6)    // 6.1.x is Win7, 6.2+ is later
                    {
                        plieDataPath = Directory.GetParent(plieDataPath).FullName + @"\" + "PlieWizard";
                    }
                    this.plieDir = plieDataPath;
                }
                else
                {
                    this.plieDir = foundDataDir.ToString() + @"\" + "PlieWizard";
                }
            }
            catch ( Exception )
            {
            };
        }

        private void buttonBrowse_Click(object sender, EventArgs e)
        {
            FolderBrowserDialog fbd = new FolderBrowserDialog();
            fbd.Description = sSelectTheSessionFolder;
            fbd.ShowNewFolderButton = false;
            // The dialog opens at the data folder, where session folders are expected.
            fbd.SelectedPath = this.plieDir;
            DialogResult result = fbd.ShowDialog();
            if (result == DialogResult.OK)
            {
                this.sessionDir = fbd.SelectedPath;
                // The serial number is the last path segment up to its first underscore. For
                // example, a folder named A17_2 gives A17; a name without an underscore is used
                // whole.
                string[] words = this.sessionDir.Split('\\');
                string sessionName = words[words.Count() - 1];
                words = sessionName.Split('_');
                this.serialNumber = words[0];
                // If the check fails, the flow stops here. Otherwise the report prints at once;
                // Print is not enabled on this path.
                if (CheckForMissingTripletFiles(this.sessionDir) == false)
                    return;
                // Called with null arguments, which button1_Click does not read; if no last name
                // has been entered, it only shows a message.
                this.button1_Click(null, null);
            }

        }

        void comboBoxChartType_SelectedValueChanged(object sender, EventArgs e)
        {
            this.chartType = this.comboBoxChartType.Text;
        }

        void comboBoxSide_SelectedValueChanged(object sender, EventArgs e)
        {
            this.side = this.comboBoxSide.Text;
        }

        /// <summary>
        /// Shows one message for each missing speed. When two or more are missing, it also disables
        /// Print, shows the two-files message and returns false. With exactly one missing it
        /// returns true, and the report then prints the other two speeds.
        /// </summary>
        private bool CheckForMissingTripletFiles(string dir)
        {
            // The state is reset on each call, so the flags describe only this folder.
            nMissingWalkingFiles = 0;
            bMissingSlowWalkingFile = false;
            bMissingSelfWalkingFile = false;
            bMissingFastWalkingFile = false;

            // A pattern matches any .kdfx file that starts with the speed's prefix; one or more
            // matches counts as present.
            string searchFilter = "Slow_*.kdfx";
            string[] fileEntries = Directory.GetFiles(dir, searchFilter);
            if (fileEntries.Count() == 0)
            {
                MessageBox.Show(sSlowFileMissing, sCadenceReport);
                nMissingWalkingFiles++;
                bMissingSlowWalkingFile = true;
            }
            else
                bMissingSlowWalkingFile = false;

            searchFilter = "SelfSelected_*.kdfx";
            fileEntries = Directory.GetFiles(dir, searchFilter);
            if (fileEntries.Count() == 0)
            {
                MessageBox.Show(sNormalFileMissing, sCadenceReport);
                nMissingWalkingFiles++;
                bMissingSelfWalkingFile = true;
            }
            else
                bMissingSelfWalkingFile = false;

            searchFilter = "Fast_*.kdfx";
            fileEntries = Directory.GetFiles(dir, searchFilter);
            if (fileEntries.Count() == 0)
            {
                MessageBox.Show(sFastFileMissing, sCadenceReport);
                nMissingWalkingFiles++;
                bMissingFastWalkingFile = true;
            }
            else
                bMissingFastWalkingFile = false;

            // For example, with slow and fast missing the count is 2 and the result is false; with
            // only fast missing the count is 1 and the result is true.
            if (nMissingWalkingFiles > 1)
            {
                this.PrintBtn.Enabled = false;
                MessageBox.Show(sTwoFilesRequired, sCadenceReport);
                return false;
            }
            return true;
        }

        void SerialNumberComboBox_SelectedValueChanged(object sender, EventArgs e)
        {
            // The selected text is the session folder's name. sessionDir becomes the last folder
            // that Directory.GetDirectories returns for that name used as a pattern.
            this.serialNumber = this.SerialNumberComboBox.Text;
            string searchPattern = string.Format("{0}", this.SerialNumberComboBox.Text);
            string[] dirEntries = Directory.GetDirectories(this.plieDir, searchPattern);
            foreach (string dir in dirEntries)
                this.sessionDir = dir;

            // The check runs on plieDir joined with the selected name, not on the sessionDir found
            // above.
            if (CheckForMissingTripletFiles(this.plieDir + "\\" + this.SerialNumberComboBox.Text) == false)
                return;

            // Print is enabled only after the check passes, and focus moves to the last name,
            // which printing requires.
            this.PrintBtn.Enabled = true;
            this.textBoxLastName.Focus();
        }

        void DetailForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Returns without cancelling, so the form closes as normal.
            return;
        }

        /// <summary>
        /// Offers as choices the subfolders of plieDir whose names start with something other than
        /// a letter, such as a digit; DropDownList stops the user from typing other values.
        /// </summary>
        public void DisplaySerialNumberCombo()
        {
            SerialNumberComboBox.Visible = true;
            SerialNumberComboBox.DropDownStyle = ComboBoxStyle.DropDownList;

            string[] dirEntries = Directory.GetDirectories(this.plieDir, "*");
            foreach (string dir in dirEntries)
            {
                // Splitting on both separators takes the last segment whichever one the path uses.
                var words = dir.Split('\\', '/');
                string sessionName = words[words.Count() - 1];
                if (!char.IsLetter(sessionName[0]))
                    SerialNumberComboBox.Items.Add(sessionName);
            }
            SerialNumberComboBox.Focus();
            return;
        }

        public void DisplaySerialNumberStatic()
        {
            // sessionDir must be a bare folder name under plieDir when this is called.
            if ( CheckForMissingTripletFiles( this.plieDir + "\\" + this.sessionDir ) == false )
                return;

            this.PrintBtn.Enabled = true;
            SerialNumberStatic.Visible = true;

            int start = 0;
            int end;
            // The folder name must contain an underscore; for example, A17_2 shows A17.
            end = this.sessionDir.IndexOf("_");
            string serial = this.sessionDir.Substring(start, end - start);
            SerialNumberStatic.Text = serial;

            // The bare name is used as the search pattern, and sessionDir becomes the full path
            // that matches it.
            string[] dirEntries = Directory.GetDirectories(this.plieDir, this.sessionDir);
            foreach (string dir in dirEntries)
                this.sessionDir = dir;
            return;
        }

        /// <summary>
        /// The label setters change control text straight away. The setters from SetPageOneText
        /// onward only store strings that are read when a page is drawn.
        /// </summary>
        public void SetLabelLastName(string text) { this.labelLastName.Text = text; }
        public void SetLabelFirstName(string text) { this.labelFirstName.Text = text; }
        /// <summary>
        /// The DOB, height, weight and side label texts are also printed in front of the patient's
        /// values, so they serve both on screen and on paper.
        /// </summary>
        public void SetLabelDOB(string text) { this.labelDOB.Text = text; }
        public void SetLabelHeight(string text) { this.labelHeight.Text = text; }
        public void SetLabelWeight(string text) { this.labelWeight.Text = text; }
        public void SetLabelCompany(string text) { this.labelCompany.Text = text; }
        public void SetLabelPractitionerLastName(string text) { this.labelPractitionerLastName.Text = text; }
        public void SetLabelPractitionerFirstName(string text) { this.labelPractitionerFirstName.Text = text; }
        public void SetLabelStreet(string text) { this.labelStreet.Text = text; }
        public void SetLabelCity(string text) { this.labelCity.Text = text; }
        public void SetLabelState(string text) { this.labelState.Text = text; }
        public void SetLabelZip(string text) { this.labelZip.Text = text; }
        public void SetLabelPrint(string text) { this.PrintBtn.Text = text; }
        public void SetLabelBrowse(string text) { this.buttonBrowse.Text = text; }
        public void SetLabelExit(string text) { this.ExitBtn.Text = text; }
        public void SetLabelGroup1(string text) { this.groupBox1.Text = text; }
        public void SetLabelGroup2(string text) { this.groupBox2.Text = text; }
        public void SetLabelSerialNumber(string text) { this.labelSerialNumber.Text = text; }
        public void SetLabelSide(string text) { this.labelSide.Text = text; }
        public void SetPageOneText(string text) { this.pageOneText = text; }
        public void SetPageTwoText(string text) { this.pageTwoText = text; }
        public void SetPrinted(string text) { this.printed = text; }
        public void SetRecorded(string text) { this.recorded = text; }
        public void SetPatient(string text) { this.patient = text; }
        public void SetPractitioner(string text) { this.practitioner = text; }
        public void SetSlowWalking(string text) { this.slowWalking = text; }
        public void SetNormalWalking(string text) { this.normalWalking = text; }
        public void SetFastWalking(string text) { this.fastWalking = text; }
        public void SetReportTitle(string text) { this.reportTitle = text; }
        public void SetSeconds(string text) { this.seconds = text; }
        public void SetTotalStridesInFile(string text) { this.totalStridesInFile = text; }
        public void SetTotalStepsDuringWalk(string text) { this.totalStepsDuringWalk = text; }
        public void SetAvgStepsPerMinuteBothSides(string text) { this.avgStepsPerMinuteBothSides = text; }
        public void SetAvgStepsPerMinute(string text) { this.avgStepsPerMinute = text; }
        public void SetInstructions(string text) { this.labelInstructions.Text = text; }

        public void SetCaption(string text)
        {
            this.Text = text;
        }
        /// <summary>
        /// Each call appends an item, so the side list gets one entry per call to SetLeft or
        /// SetRight.
        /// </summary>
        public void SetLeft(string text)
        {
            this.sLeft = text;
            this.comboBoxSide.Items.Add(this.sLeft);
        }
        public void SetRight(string text)
        {
            this.sRight = text;
            this.comboBoxSide.Items.Add(this.sRight);
        }
        /// <summary>
        /// Used as the description shown in the browse dialog.
        /// </summary>
        public void SetSelectTheSessionFolder(string text) { this.sSelectTheSessionFolder = text; }
        public void SetRecordings(string text) { this.sRecordings = text; }
        public void SetSlowFileMissing(string text) { this.sSlowFileMissing = text; }
        public void SetNormalFileMissing(string text) { this.sNormalFileMissing = text; }
        public void SetFastFileMissing(string text) { this.sFastFileMissing = text; }
        public void SetTwoFilesRequired(string text) { this.sTwoFilesRequired = text; }
        public void SetEnterPatientInfo(string text) { this.sEnterPatientInfo = text; }
        public void SetCadenceReport(string text) { this.sCadenceReport = text; }

        private void textBoxLastName_TextChanged(object sender, EventArgs e)
        {
            this.lastName = textBoxLastName.Text;
        }

        private void textBoxDob_TextChanged(object sender, EventArgs e)
        {
            this.dob = textBoxDob.Text;
        }

        /// <summary>
        /// Loads each recording present in the session folder and prints the cadence report. Browse
        /// calls it with null sender and arguments, so neither is used.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            // The last name is the one field the report needs; without it nothing is loaded or
            // printed.
            if (string.IsNullOrEmpty(this.lastName))
            {
                // Nothing is loaded or printed until a last name is entered.
                MessageBox.Show(sEnterPatientInfo, sCadenceReport);
                return;
            }

            // Only the last name, date of birth and side are captured by handlers; the other
            // fields are taken from their text boxes here.
            this.firstName = textBoxFirstName.Text;
            this.height = textBoxHeight.Text;
            this.weight = textBoxWeight.Text;
            this.company = textBoxCompany.Text;
            this.practitionerLastName = textBoxPractitionerLastName.Text;
            this.practitionerFirstName = textBoxPractitionerFirstName.Text;
            this.street1 = textBoxStreet1.Text;
            this.city = textBoxCity.Text;
            this.state = textBoxState.Text;
            this.zip = textBoxZip.Text;

            // The recorded date is taken from the first recording that loads.
            this.bRecordDT = false;
            // These locals are captured by the PrintPage handler below and read when the page is
            // drawn.
            double meanSlow, meanSelf, meanFast;
            int stdSlow, stdSelf, stdFast;
            // Slow loads first, so when it is present its write time becomes the recorded date.
            LoadRecording("Slow_*.kdfx", out fileNameSlow, out filePathSlow, out meanSlow, out stdSlow, out dataSlow, out chartableSlow, out stepsSlow);
            LoadRecording("SelfSelected_*.kdfx", out fileNameSelf, out filePathSelf, out meanSelf, out stdSelf, out dataSelf, out chartableSelf, out stepsSelf);
            LoadRecording("Fast_*.kdfx", out fileNameFast, out filePathFast, out meanFast, out stdFast, out dataFast, out chartableFast, out stepsFast);
            // When no recording loaded, the user sees only the messages LoadRecording showed, and
            // nothing is sent to the printer.
            if (fileNameSlow == null && fileNameSelf == null && fileNameFast == null)
                return;

            // Print raises PrintPage once, because the handler sets HasMorePages to false.
            PrintDocument document = new PrintDocument();
            document.DocumentName = sCadenceReport;
            document.PrintPage += (s, args) =>
            {
                // Drawn in points (libgdiplus places text in points whatever the page unit);
                // MarginBounds comes in hundredths of an inch.
                Graphics g = args.Graphics;
                g.PageUnit = GraphicsUnit.Point;
                Rectangle margins = args.MarginBounds;
                // Scaling by 0.72 turns hundredths of an inch into points: a one-inch margin of
                // 100 becomes 72.
                RectangleF bounds = new RectangleF(margins.X * 0.72f, margins.Y * 0.72f, margins.Width * 0.72f, margins.Height * 0.72f);
                Font font = new Font("Arial", 10);
                Font bold = new Font("Arial", 10, FontStyle.Bold);
                Font titleFont = new Font("Arial", 16, FontStyle.Bold);
                // Each line advances by the font height plus 4 points of spacing.
                float lineHeight = font.GetHeight(g) + 4;
                float x = bounds.Left;
                float y = bounds.Top;
                // The x position of the right-hand column, halfway across the printable width.
                float half = bounds.Left + bounds.Width / 2;

                g.DrawString(pageOneText, font, Brushes.Black, x, y);
                y += lineHeight;
                g.DrawString(reportTitle, titleFont, Brushes.Black, x, y);
                y += titleFont.GetHeight(g) + 4;
                DateTime now = DateTime.Now;
                // The current date and time are formatted into pageTwoText after the Printed
                // prefix.
                g.DrawString(printed + string.Format(pageTwoText, now.ToShortDateString(), now.ToShortTimeString()), font, Brushes.Black, x, y);
                y += lineHeight;
                if (bRecordDT)
                {
                    g.DrawString(recorded + " " + string.Format(pageTwoText, recordedDT.ToShortDateString(), recordedDT.ToShortTimeString()), font, Brushes.Black, x, y);
                    y += lineHeight;
                }
                // Adds a blank line between the header and the two columns.
                y += lineHeight;

                // Patient on the left, practitioner on the right.
                float top = y;
                g.DrawString(patient, bold, Brushes.Black, x, y);
                y += lineHeight;
                foreach (string line in new[] { lastName + ", " + firstName, labelDOB.Text + " " + dob,
                    labelHeight.Text + " " + height, labelWeight.Text + " " + weight, labelSide.Text + " " + side })
                {
                    g.DrawString(line, font, Brushes.Black, x, y);
                    y += lineHeight;
                }
                // Keeps the bottom of the patient column so that the text below can start under
                // whichever column is taller.
                float left = y;
                y = top;
                g.DrawString(practitioner, bold, Brushes.Black, half, y);
                y += lineHeight;
                foreach (string line in new[] { company, practitionerLastName + ", " + practitionerFirstName, street1, city + " " + state + " " + zip })
                {
                    g.DrawString(line, font, Brushes.Black, half, y);
                    y += lineHeight;
                }
                y = Math.Max(left, y) + lineHeight;

                // Each call returns the y below its block, so the speeds stack; a skipped speed
                // leaves y unchanged.
                y = PrintWalk(g, slowWalking, fileNameSlow, meanSlow, stdSlow, dataSlow, stepsSlow, font, bold, lineHeight, bounds, y);
                y = PrintWalk(g, normalWalking, fileNameSelf, meanSelf, stdSelf, dataSelf, stepsSelf, font, bold, lineHeight, bounds, y);
                y = PrintWalk(g, fastWalking, fileNameFast, meanFast, stdFast, dataFast, stepsFast, font, bold, lineHeight, bounds, y);
                // All content is drawn on this one page; anything past the bottom margin is not
                // carried onto a new page.
                args.HasMorePages = false;
                font.Dispose();
                bold.Dispose();
                titleFont.Dispose();
            };
            document.Print();
            document.Dispose();
        }

        /// <summary>
        /// Decodes the recording in the session folder that matches the filter. A missing
        /// recording, or one that fails to load, leaves the file name null; a failure is shown
        /// in a message box.
        /// </summary>
        private void LoadRecording(string searchFilter, out string fileName, out string filePath, out double mean, out int std,
            out List<double> data, out List<int> chartable, out int steps)
        {
            fileName = null;
            // Of several matches, the last in sorted string order is taken. For example, with
            // Slow_1.kdfx and Slow_2.kdfx it takes Slow_2, but with Slow_9 and Slow_10 it takes
            // Slow_9.
            filePath = Directory.GetFiles(this.sessionDir, searchFilter).OrderBy(f => f).LastOrDefault();
            mean = 0;
            std = 0;
            data = null;
            chartable = null;
            steps = 0;
            if (filePath == null)
                return;

            try
            {
                // Load reports failure by returning an Exception, which is rethrown so that it
                // takes the same path as a thrown one.
                Exception ex = new PlieFile().Load(filePath, out mean, out std, out data, out chartable, out steps);
                if (ex != null)
                    throw ex;
            }
            catch (Exception ex)
            {
                // After a failure the file name stays null, so this speed is left out of the
                // report.
                MessageBox.Show(ex.Message);
                return;
            }
            fileName = Path.GetFileName(filePath);
            // Only the first recording that loads sets the recorded date for this print.
            if (!this.bRecordDT)
            {
                this.recordedDT = File.GetLastWriteTime(filePath);
                this.bRecordDT = true;
            }
        }

        /// <summary>
        /// Prints one walking speed: its file and figures on the left, a column chart of the
        /// strides per minute of each kept stride on the right. Returns the next line's position.
        /// </summary>
        private float PrintWalk(Graphics g, string title, string fileName, double mean, int std, List<double> data, int steps,
            Font font, Font bold, float lineHeight, RectangleF bounds, float y)
        {
            // A speed with no loaded recording adds nothing and leaves the position where it was.
            if (fileName == null)
                return y;

            float x = bounds.Left;
            float top = y;
            // The seconds are the walking time the kept strides cover.
            double walkSeconds = data.Sum(d => 60d / d);
            g.DrawString(title + " " + fileName, bold, Brushes.Black, x, y);
            y += lineHeight;
            g.DrawString(totalStridesInFile + " " + steps, font, Brushes.Black, x, y);
            y += lineHeight;
            // Each stride counts as two steps; for example, 20 strides print as 40 steps.
            g.DrawString(totalStepsDuringWalk + " " + (steps * 2) + " (" + walkSeconds.ToString("0.0") + " " + seconds + ")", font, Brushes.Black, x, y);
            y += lineHeight;
            // The mean is doubled to cover both sides; for example, 52.3 prints as 104.6.
            g.DrawString(avgStepsPerMinuteBothSides + " " + (mean * 2).ToString("0.0"), font, Brushes.Black, x, y);
            y += lineHeight;
            // std is an int, so it prints with no decimal places.
            g.DrawString(avgStepsPerMinute + " " + mean.ToString("0.0") + " +/- " + std, font, Brushes.Black, x, y);
            y += lineHeight;

            // Columns-2D chart, the one chart type there is.
            RectangleF chart = new RectangleF(bounds.Left + bounds.Width * 0.6f, top, bounds.Width * 0.4f, 5 * lineHeight);
            g.DrawString(Properties.Resources.StridesPerMinute, font, Brushes.Black, chart.Left, chart.Top);
            // Leaves 30 points on the left for the axis value and one line at the top for the
            // chart title.
            RectangleF plot = new RectangleF(chart.Left + 30, chart.Top + lineHeight, chart.Width - 30, chart.Height - lineHeight);
            // data must hold at least one value here. Scaling the top by 1.1 leaves headroom: a
            // largest value of 50 gives 55, so its column fills 50/55 of the plot height.
            double max = data.Max() * 1.1;
            g.DrawString(max.ToString("0"), font, Brushes.Black, chart.Left, plot.Top);
            g.DrawLine(Pens.Black, plot.Left, plot.Top, plot.Left, plot.Bottom);
            g.DrawLine(Pens.Black, plot.Left, plot.Bottom, plot.Right, plot.Bottom);
            // Each value gets an equal slot, with its bar taking the middle 80 percent. For
            // example, a plot 200 wide with 10 values gives 20-point slots and 16-point bars.
            float width = plot.Width / data.Count;
            for (int index = 0; index < data.Count; index++)
            {
                float h = (float)(data[index] / max * plot.Height);
                g.FillRectangle(Brushes.SteelBlue, plot.Left + index * width + width * 0.1f, plot.Bottom - h, width * 0.8f, h);
            }

            // The next block starts one line below whichever is lower, the text or the chart.
            return Math.Max(y, chart.Bottom) + lineHeight;
        }

        private void button2_Click(object sender, EventArgs e)
        {
            // Closing the form drops the entered details without printing.
            Close();
        }
    }
}
