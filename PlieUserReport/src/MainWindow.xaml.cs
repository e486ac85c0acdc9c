/*
 * Runs a single-instance report app: a hidden window picks a display language, fills a DetailForm
 * with localized text and shows it modally, then closes. The constructor takes a named mutex
 * first; if another process already holds it, that process is brought forward and this window
 * closes. The number of command-line arguments picks the mode: none reads the language from the
 * registry, one gives a culture code, and two add a session folder with a fixed serial number
 * display. The form must exist before Localize runs, because Localize writes every label into it.
 * DropTextBox passes the first dropped file to LoadFile, which decodes it and writes progress into
 * the Log box.
 */
namespace PlieUserReport
{
    using FrameworkExtensions;
    using Microsoft.Win32;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Resources;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;
    using WindowsExtensions;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Show-window codes for ShowWindow; ActivateApp sends SW_SHOWNORMAL and then SW_RESTORE so
        /// a minimized window comes back before it is brought to the front.
        /// </summary>
        private const int SW_SHOWNORMAL = 1;
        private const int SW_SHOWMAXIMIZED = 3;
        private const int SW_RESTORE = 9;

        [DllImport("user32")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Brings the first other running process with this name to the front. With no match,
        /// nothing happens.
        /// </summary>
        private void ActivateApp(string processName)
        {
            // The current process id is filtered out, so this copy, which shares the name, is
            // never picked as the window to activate.
            System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName(processName).Where(x => x.Id != System.Diagnostics.Process.GetCurrentProcess().Id).ToArray();
            if (processes.Count() > 0)
            {
                IntPtr hWnd = processes[0].MainWindowHandle;
                ShowWindow(hWnd, SW_SHOWNORMAL);
                ShowWindow(hWnd, SW_RESTORE);
                SetForegroundWindow(hWnd);
            }
        }

        /// <summary>
        /// Set in the constructor before Localize, which dereferences it for every label.
        /// </summary>
        public DetailForm form;
        /// <summary>
        /// True only when this process created the named mutex, that is, when no other instance was
        /// running.
        /// </summary>
        public bool bCreatedNew;
        /// <summary>
        /// Kept in a field so the mutex stays referenced for as long as the window lives; it is
        /// created already owned by this process.
        /// </summary>
        public System.Threading.Mutex mutex;

        /// <summary>
        /// Runs once before the first instance is built, so FrameworkExtensions.Platform.Services
        /// is set before any constructor code runs.
        /// </summary>
        static MainWindow()
        {
            FrameworkExtensions.Platform.Services = new global::Platform.Windows.PlatformServices();
        }

		public MainWindow()
        {
            // A named mutex is visible to other processes, so a second launch gets bCreatedNew
            // false here.
            mutex = new Mutex(true, "PlieUserReport", out bCreatedNew);
            if (!bCreatedNew)
            {
                ActivateApp("PlieUserReport");
                // Close is called from the constructor, and the return skips all setup for the
                // duplicate instance.
                Close();
                return;
            }

            // Gives the PlieWizard\PlieUserReports folder under the shared Public Documents
            // location; CreateDirectory does nothing if it already exists.
            string storeFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + @"\PlieWizard\PlieUserReports";
            if (!File.Exists(storeFolder))
            {
                Directory.CreateDirectory(storeFolder);
            }

            InitializeComponent();
            // A recording dropped on the log box is decoded into the log.
            Log.Dropped = LoadFile;

            // The window itself stays hidden; the DetailForm dialog is the only visible UI.
            this.Visibility = System.Windows.Visibility.Hidden;
            
			// set the default language based on the language settings
			string sLang = "en-US";

            // The first element is the executable path, so a count of 1 means no user arguments.
            string[] arrArgs = Environment.GetCommandLineArgs();
            if (arrArgs.Count() == 1)
            {
                object ret = null;
                try
                {
                    // Registry.GetValue returns null when the key or value is absent; any
                    // exception ends the process with exit code 0.
                    ret = Registry.GetValue("HKEY_CURRENT_USER\\Software\\ IxsaLor\\Plie_Control\\LocalizationSettings", "LanguageID", null);
                }
                catch (Exception)
                {
                    Environment.Exit(0);
                }
                if (ret == null || ret.ToString() == "0")
                {
                    sLang = "en-US";
                }
                else
                {
                    // The value is read as a Windows language ID, for example 1036 gives "fr-FR";
                    // unlisted IDs, and the Japanese, Korean and Polish ones, fall back to
                    // "en-US".
                    int langID = int.Parse(ret.ToString());
                    switch (langID)
                    {
                        case 1031: //German
                            sLang = "de-DE"; break;
                        case 1033: //English
                            sLang = "en-US"; break;
                        case 1036: //French
                            sLang = "fr-FR"; break;
                        case 1040: //Italian
                            sLang = "it-IT"; break;
                        case 1041: //Japanese
                            sLang = "en-US"; break;
                        case 1042: //Korean
                            sLang = "en-US"; break;
                        case 1043: //Dutch
                            sLang = "nl-NL"; break;
                        case 1044: //Norwegian
                            sLang = "nb-NO"; break;
                        case 1045: //Polish
                            sLang = "en-US"; break;
                        case 1046: //Portuguese
                            sLang = "pt-BR"; break;
                        case 1049: //Russian
                            sLang = "ru-RU"; break;
                        case 1055: //Turkish
                            sLang = "tr-TR"; break;
                        case 3082: //Spanish
                            sLang = "es-ES"; break;
                        default:
                            sLang = "en-US"; break;
                    }
                }

                form = new DetailForm(sLang);
                Localize(sLang);
                form.DisplaySerialNumberCombo();
                // ShowDialog blocks until the form closes, and only then is this hidden window
                // closed.
                form.ShowDialog();
                Close();
            }
            else if (arrArgs.Count() == 2)
            {
                // The single argument is used as a culture name such as "de-DE"; an unknown name
                // is caught in Localize, which reports it and exits.
                sLang = arrArgs[1];
                form = new DetailForm(arrArgs[1]);
                Localize(sLang);
                form.DisplaySerialNumberCombo();
                form.ShowDialog();
                Close();
            }
            else if (arrArgs.Count() == 3)
            {
                sLang = arrArgs[1];
                form = new DetailForm(sLang);
                // The second argument is the session folder, and the serial number is shown as
                // fixed text instead of a selectable combo.
                form.sessionDir = arrArgs[2];
                Localize(sLang);
                form.DisplaySerialNumberStatic();
                form.ShowDialog();
                Close();
            }
        }
		
		/// <summary>
		/// Sets the thread's UI culture so that ResourceManager.GetString resolves each key from
		/// that culture's resources, then pushes each string into the form; cc must be a culture
		/// name the runtime knows.
		/// </summary>
		public void Localize(string cc)
		{				    
			ResourceManager rm = null;
            #region Localize
			try
			{
				// GetCultureInfo throws for an unknown name, which lands in the catch below.
				Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(cc);
				rm = new ResourceManager("PlieUserReport.Properties.Resources", Assembly.GetExecutingAssembly());
			}
			catch (Exception)
			{
				MessageBox.Show(string.Format("Unknown culture code ({0})", cc));
				// Environment.Exit does not return, so rm is never null when the label setters
				// below run.
				Environment.Exit(0);
			}

			form.SetLabelSerialNumber(rm.GetString("SerialNumber"));
			//--patient info
			form.SetLabelGroup1(rm.GetString("Patient"));
			// The same LastName and FirstName keys are reused for the practitioner fields, as are
			// Patient, Practitioner and CadenceReport later on.
			form.SetLabelLastName(rm.GetString("LastName"));
			form.SetLabelFirstName(rm.GetString("FirstName"));
			form.SetLabelDOB(rm.GetString("DOB"));
			form.SetLabelHeight(rm.GetString("Height"));
			form.SetLabelWeight(rm.GetString("Weight"));
			form.SetLabelSide(rm.GetString("Side"));
			form.SetLeft(rm.GetString("Left"));
			form.SetRight(rm.GetString("Right"));

			form.SetLabelGroup2(rm.GetString("Practitioner"));
			form.SetLabelCompany(rm.GetString("Company"));
			form.SetLabelPractitionerLastName(rm.GetString("LastName"));
			form.SetLabelPractitionerFirstName(rm.GetString("FirstName"));
			form.SetLabelStreet(rm.GetString("Street"));
			form.SetLabelCity(rm.GetString("City"));
			form.SetLabelState(rm.GetString("State"));
			form.SetLabelZip(rm.GetString("Zip"));

			form.SetLabelBrowse(rm.GetString("Browse"));
			form.SetLabelPrint(rm.GetString("Print"));
			form.SetLabelExit(rm.GetString("Exit"));
			form.SetPageOneText(rm.GetString("PageOneText"));
			form.SetPageTwoText(rm.GetString("PageTwoText"));
			form.SetPrinted(rm.GetString("Printed"));
			form.SetRecorded(rm.GetString("Recorded"));

			form.SetPatient(rm.GetString("Patient"));
			form.SetPractitioner(rm.GetString("Practitioner"));
			form.SetSlowWalking(rm.GetString("SlowWalking"));
			form.SetNormalWalking(rm.GetString("NormalWalking"));
			form.SetFastWalking(rm.GetString("FastWalking"));
			form.SetReportTitle(rm.GetString("ReportTitle"));
			form.SetTotalStridesInFile(rm.GetString("TotalStridesInFile"));
			form.SetTotalStepsDuringWalk(rm.GetString("TotalStepsDuringWalk"));
			form.SetAvgStepsPerMinuteBothSides(rm.GetString("AvgStepsPerMinuteBothSides"));
			form.SetAvgStepsPerMinute(rm.GetString("AvgStepsPerMinute"));
			form.SetSeconds(rm.GetString("Seconds"));
			form.SetInstructions(rm.GetString("Instructions"));
			form.SetCaption(rm.GetString("CadenceReport"));
			form.SetSelectTheSessionFolder(rm.GetString("SelectTheSessionFolder"));
			form.SetRecordings(rm.GetString("Recordings"));
			form.SetSlowFileMissing(rm.GetString("SlowFileMissing"));
			form.SetNormalFileMissing(rm.GetString("NormalFileMissing"));
			form.SetFastFileMissing(rm.GetString("FastFileMissing"));
			form.SetTwoFilesRequired(rm.GetString("TwoFilesRequired"));
			form.SetEnterPatientInfo(rm.GetString("EnterPatientInfo"));

			form.SetCadenceReport(rm.GetString("CadenceReport"));
            #endregion
        }

		/// <summary>
		/// Decodes a dropped recording; log messages from the PlieFile are posted to the window
		/// through this.Invoke, and Load runs inside the delegate handed to Threads.Invoke.
		/// </summary>
		public void LoadFile(string fileName)
		{
			OnLog("Loading {0}\n".Using(fileName));

			PlieFile plieFile = new PlieFile();

			plieFile.Log += message =>
			{
				// must post to the UI thread!
				this.Invoke(OnLog, message);
			};

			Threads.Invoke(() =>
			{
				try
				{
					#region Load
					double mean = 0;
					int std = 1;
					List<double> data = null;
					List<int> graph = null;
					int steps = 0;

                    // Load reports failure by returning an Exception rather than throwing, so it
                    // is rethrown to reach the message box in the catch.
                    Exception ex = plieFile.Load(fileName, out mean, out std, out data, out graph, out steps);
                    if (ex != null)
                    {
                        throw ex;
                    }
					#endregion
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}
			});
		}

		private void OnLog(string message)
		{
			// Using fills the placeholder, and a newline is always appended, so the "Loading"
			// message, which already ends in a newline, is followed by a blank line.
			Log.Text += "{0}\n".Using(message);
		}
    }

    /// <summary>
    /// A text box that accepts file drops and hands the first file path to the Dropped action.
    /// </summary>
    public class DropTextBox : TextBox
    {
        public DropTextBox()
        {
            AllowDrop = true;
        }

        /// <summary>
        /// Assigned by MainWindow to its LoadFile method.
        /// </summary>
        public Action<string> Dropped;

        protected override void OnDragEnter(DragEventArgs e)
        {
            // Setting Move on enter, over and leave makes the drag cursor show that a drop is
            // allowed.
            e.Effects = DragDropEffects.Move;
        }

        protected override void OnDragLeave(DragEventArgs e)
        {
            e.Effects = DragDropEffects.Move;
        }

        protected override void OnDragOver(DragEventArgs e)
        {
            e.Effects = DragDropEffects.Move;
        }

        protected override void OnDrop(DragEventArgs e)
        {
            // Drops that are not DataObject file lists are ignored.
            if (e.Data is DataObject && ((DataObject)e.Data).ContainsFileDropList())
            {
                List<string> files = new List<string>();
                foreach (string file in ((DataObject)e.Data).GetFileDropList())
                {
                    files.Add(file);
                }

                // Only the first path in the drop list is passed on; if three files are dropped,
                // two are skipped.
                if (files.Count > 0)
                {
                    string fileName = files[0];
                    Dropped.Fire(fileName);
                }
            }
        }

    }
}
