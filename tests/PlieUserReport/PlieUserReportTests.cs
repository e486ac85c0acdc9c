/*
 * Drives the PlieUserReport detail dialog from start to finish. Each test writes made-up
 * recordings into a temporary session folder and points the registry's UserDataDirectory at that
 * folder. It then opens the dialog on its own STA thread, works its controls through reflection,
 * and checks the message boxes it raised and the PDF it printed. The constructor saves the old
 * registry value, and Dispose restores or deletes it and removes the folder. RunDialog replays the
 * localization calls it finds by parsing MainWindow's source. PDFs are read from the printer's
 * output folder through pdftotext.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using DetailForm = PlieUserReport.DetailForm;
using PlieFile = PlieUserReport.PlieFile;

namespace Tests.PlieUserReport
{
	/// <summary>
	/// The dialog set up as MainWindow sets it up in its session-folder mode (culture code and
	/// session folder on the command line) or its session-list mode (culture code only). Needs
	/// Xvfb, MONO_IOMAP=all for the Windows paths, and for printing the cups-pdf default printer
	/// of start-cups-pdf.sh.
	/// </summary>
	public class PlieUserReportTests : IDisposable
	{
		const string DataKey = @"Software\ IxsaLor\Plie_Control\Data";
		/// <summary>
		/// The session folder's name, which also appears in the session list compared below.
		/// </summary>
		const string Session = "1234_20240101";
		/// <summary>
		/// A per-instance GUID folder, so tests running at the same time never share recordings.
		/// </summary>
		readonly string root = Path.Combine(Path.GetTempPath(), "plie-" + Guid.NewGuid().ToString("N"));
		readonly string sessionPath;
		/// <summary>
		/// Null when the value was absent, so Dispose deletes the value instead of restoring it.
		/// </summary>
		readonly object oldDataDirectory;
		/// <summary>
		/// Texts of the message boxes that the closer timer found, in the order it found them.
		/// </summary>
		readonly List<string> messages = new List<string>();
		readonly ResourceManager rm = new ResourceManager("PlieUserReport.Properties.Resources", typeof(DetailForm).Assembly);

		public PlieUserReportTests()
		{
			TestPlatform.Ensure();
			sessionPath = Path.Combine(root, "PlieWizard", Session);
			Directory.CreateDirectory(sessionPath);
			// CreateSubKey opens the key if it exists and creates it otherwise.
			using (var key = Registry.CurrentUser.CreateSubKey(DataKey))
			{
				oldDataDirectory = key.GetValue("UserDataDirectory");
				key.SetValue("UserDataDirectory", root);
			}
		}

		public void Dispose()
		{
			using (var key = Registry.CurrentUser.CreateSubKey(DataKey))
			{
				if (oldDataDirectory == null)
					key.DeleteValue("UserDataDirectory", false);
				else
					key.SetValue("UserDataDirectory", oldDataDirectory);
			}
			Directory.Delete(root, true);
		}

		/// <summary>
		/// A v5 recording: one 3W frame, a heel strike (STATECHG 10), then per stride that many
		/// 1W samples and a heel strike. One sample is one millisecond.
		/// </summary>
		static byte[] Recording(params int[] strides)
		{
			// An ASCII header, then four zero bytes, before the first frame's words.
			var bytes = new List<byte>(Encoding.ASCII.GetBytes("%%ver 5\r\n%%page 1\n\0\0\0\0"));
			// Writes each 16-bit word low byte first, so 0xc80a goes out as 0x0a, 0xc8.
			Action<int> word = w => { bytes.Add((byte)w); bytes.Add((byte)(w >> 8)); };
			foreach (var w in new[] { 0x23e8, 0x00c8, 0x03e8, 0xc80a })
				word(w);
			foreach (var samples in strides)
			{
				for (int i = 0; i < samples; i++)
					word(0x01f0 ^ (i & 1) * 0x0ee0); // deltas +1 -1 0, then -1 +1 0
				// Each stride ends in a heel strike, so n strides give n + 1 heel strikes.
				word(0xc80a);
			}
			bytes.Add(0x0a);
			return bytes.ToArray();
		}

		void Write(string name, params int[] strides)
		{
			File.WriteAllBytes(Path.Combine(sessionPath, name), Recording(strides));
		}

		void WriteAll()
		{
			// Slow has one stride of 3000 samples, far from its others near 1300. Fast has seven
			// strides, the others five or six.
			Write("Slow_1.kdfx", 1250, 1300, 1350, 1280, 3000, 1320);
			Write("SelfSelected_1.kdfx", 1100, 1080, 1120, 1150, 1090);
			Write("Fast_1.kdfx", 900, 880, 920, 860, 940, 900, 910);
		}

		/// <summary>
		/// Makes the dialog as MainWindow does for "PlieUserReport en-US 1234_20240101": the
		/// form, then every form.SetX(rm.GetString("Key")) call that MainWindow.Localize makes,
		/// read from its source, then DisplaySerialNumberStatic; with sessionList as for
		/// "PlieUserReport en-US", DisplaySerialNumberCombo instead. Message boxes are closed and
		/// their texts kept. Runs on its own thread; act runs once the dialog is shown.
		/// </summary>
		void RunDialog(string culture, Action<DetailForm> act, bool sessionList = false)
		{
			Exception error = null;
			var thread = new Thread(() =>
			{
				// A WinForms timer ticks on the thread that created it, and message boxes run
				// their own loops on that thread, so it keeps ticking while a box is open.
				var closer = new System.Windows.Forms.Timer { Interval = 50 };
				closer.Tick += (s, e) =>
				{
					// Message boxes are found by type name and their text is read from the private
					// msgbox_text field. ToList copies the form list because Close changes
					// OpenForms during the loop.
					foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && !f.InvokeRequired).ToList())
					{
						messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
						box.Close();
					}
				};
				closer.Start();
				try
				{
					var form = new DetailForm(culture);
					// With the UI culture set, rm.GetString returns that culture's strings for the
					// replayed calls.
					Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(culture);
					// Each Localize call is replayed by method name through reflection, in source
					// order, with the resource string for its key.
					foreach (var call in LocalizeCalls())
						typeof(DetailForm).GetMethod(call.Key).Invoke(form, new object[] { rm.GetString(call.Value) });
					if (sessionList)
						form.DisplaySerialNumberCombo();
					else
					{
						// In session-folder mode, sessionDir is set before
						// DisplaySerialNumberStatic, the same order the summary describes.
						form.sessionDir = Session;
						form.DisplaySerialNumberStatic();
					}
					// act runs from Shown, once the controls exist. Its exception is kept and the
					// form is closed anyway, so ShowDialog returns and the thread ends.
					form.Shown += (s, e) =>
					{
						try { act(form); }
						catch (Exception ex) { error = ex; }
						form.Close();
					};
					form.ShowDialog();
				}
				catch (Exception ex) { error = error ?? ex; }
				closer.Dispose();
			});
			// WinForms needs a single-threaded apartment.
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			// A dialog that never closes fails the test here instead of blocking the run.
			Assert.True(thread.Join(TimeSpan.FromSeconds(120)), "dialog did not close");
			if (error != null)
				throw new Exception("dialog failed", error);
		}

		/// <summary>MainWindow.Localize's calls, method name to resource key.</summary>
		static List<KeyValuePair<string, string>> LocalizeCalls()
		{
			var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			while (!File.Exists(Path.Combine(dir.FullName, "PlieUserReport", "src", "MainWindow.xaml.cs")))
				dir = dir.Parent;
			var source = File.ReadAllText(Path.Combine(dir.FullName, "PlieUserReport", "src", "MainWindow.xaml.cs"));
			// Matches only calls written as form.A(rm.GetString("B")), giving A → B. A call
			// written any other way is not replayed.
			return Regex.Matches(source, @"form\.(\w+)\(rm\.GetString\(""(\w+)""\)\)").Cast<Match>()
				.Select(m => new KeyValuePair<string, string>(m.Groups[1].Value, m.Groups[2].Value)).ToList();
		}

		static T Control<T>(DetailForm form, string name)
		{
			// The controls are private fields, so they are read by name and cast to the type the
			// caller asks for.
			return (T)typeof(DetailForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		static string PdfFolder
		{
			// CUPS_PDF_OUT if it is set, otherwise the PDF folder under HOME.
			get { return Environment.GetEnvironmentVariable("CUPS_PDF_OUT") ?? Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF"); }
		}

		static string[] Pdfs()
		{
			return Directory.Exists(PdfFolder) ? Directory.GetFiles(PdfFolder, "*.pdf") : new string[0];
		}

		static string PdfText(string file)
		{
			var info = new ProcessStartInfo("pdftotext", "\"" + file + "\" -") { RedirectStandardOutput = true, UseShellExecute = false };
			using (var process = Process.Start(info))
			{
				var text = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				// Collapsing whitespace stops line breaks in the PDF from splitting the phrases
				// that the assertions look for.
				return Regex.Replace(text, @"\s+", " ");
			}
		}

		/// <summary>Enters the patient, clicks Print and returns the text of the PDF printed.</summary>
		string PrintAndRead(string lastName)
		{
			// A snapshot of the existing PDFs, so that only new ones are considered.
			var before = Pdfs();
			RunDialog("en-US", form =>
			{
				Assert.True(Control<Button>(form, "PrintBtn").Enabled);
				Control<TextBox>(form, "textBoxLastName").Text = lastName;
				Control<TextBox>(form, "textBoxFirstName").Text = "Maria";
				Control<TextBox>(form, "textBoxDob").Text = "03/15/1961";
				Control<Button>(form, "PrintBtn").PerformClick();
			});
			// Polls up to 300 times at 200 ms, about one minute. It takes a new PDF that contains
			// this last name, so another job printed meanwhile is ignored.
			for (int i = 0; i < 300; i++)
			{
				var pdf = Pdfs().Except(before).FirstOrDefault(f => PdfText(f).Contains(lastName));
				if (pdf != null)
					return PdfText(pdf);
				Thread.Sleep(200);
			}
			throw new Exception("no report PDF in " + PdfFolder);
		}

		[Fact]
		public void PrintClickPrintsPatientAndEachSpeedsFigures()
		{
			WriteAll();
			var text = PrintAndRead("Gonzalez");
			Assert.Empty(messages);
			Assert.Contains("Gonzalez, Maria", text);
			Assert.Contains("Date of Birth: 03/15/1961", text);
			Assert.Contains("Plie Cadence Report", text);

			foreach (var speed in new[] { "Slow Walking: Slow_1.kdfx", "Normal Walking: SelfSelected_1.kdfx", "Fast Walking: Fast_1.kdfx" })
			{
				// Takes the text after the first space that follows the colon. "Slow Walking:
				// Slow_1.kdfx" finds the colon at 12 and the space at 13, giving "Slow_1.kdfx".
				var file = speed.Substring(speed.IndexOf(' ', speed.IndexOf(':')) + 1);
				double mean;
				int std, steps;
				List<double> data;
				List<int> graph;
				// A null result means the load succeeded. The expected figures come from Load
				// itself, so the report must agree with it.
				Assert.Null(new PlieFile().Load(Path.Combine(sessionPath, file), out mean, out std, out data, out graph, out steps));
				Assert.Contains(speed, text);
				Assert.Contains("Total Strides in File: " + steps, text);
				// The walk time is the sum of 60 / d over Load's data, shown with one decimal.
				Assert.Contains("Total Steps During Walk: " + steps * 2 + " (" + data.Sum(d => 60 / d).ToString("0.0") + " Seconds)", text);
				Assert.Contains("Average Steps Per Minute (Both Sides): " + (mean * 2).ToString("0.0"), text);
				Assert.Contains("Average Steps Per Minute: " + mean.ToString("0.0") + " +/- " + std, text);
			}
		}

		[Fact]
		public void RecordingThatFailsToLoadIsReportedAndLeftOut()
		{
			WriteAll();
			// With no strides, the file holds only the first heel strike.
			Write("Slow_1.kdfx"); // one heel strike: no stride
			var text = PrintAndRead("Okafor");
			// One box for the file that failed, and its speed is missing from the report.
			Assert.Single(messages);
			Assert.DoesNotContain("Slow Walking", text);
			Assert.Contains("Normal Walking: SelfSelected_1.kdfx", text);
		}

		// Load returns, not throws, when no stride is left to average: fewer than two heel strikes,
		// or two strides so far apart that neither lies near their median.
		[Fact]
		public void LoadReturnsAnErrorWhenNoStrideIsKept()
		{
			// The empty list leaves no stride. 1000 and 3000 have a median of 2000, and neither
			// lies near it.
			foreach (var strides in new[] { new int[0], new[] { 1000, 3000 } })
			{
				Write("Slow_1.kdfx", strides);
				double mean;
				int std, steps;
				List<double> data;
				List<int> graph;
				Assert.NotNull(new PlieFile().Load(Path.Combine(sessionPath, "Slow_1.kdfx"), out mean, out std, out data, out graph, out steps));
				// Besides the error, no data is returned.
				Assert.Null(data);
			}
		}

		[Fact]
		public void TwoRecordingsMissingDisablesPrintOneMissingAllowsIt()
		{
			// With only Slow present, the two missing files give three boxes in order and Print
			// stays disabled.
			Write("Slow_1.kdfx", 1000, 1000);
			RunDialog("en-US", form => Assert.False(Control<Button>(form, "PrintBtn").Enabled));
			Assert.Equal(new[] { rm.GetString("NormalFileMissing"), rm.GetString("FastFileMissing"), rm.GetString("TwoFilesRequired") }, messages);

			messages.Clear();
			// Adding Fast leaves only Normal missing, and a single missing recording still allows
			// Print.
			Write("Fast_1.kdfx", 1000, 1000);
			RunDialog("en-US", form => Assert.True(Control<Button>(form, "PrintBtn").Enabled));
			Assert.Equal(new[] { rm.GetString("NormalFileMissing") }, messages);
		}

		[Fact]
		public void SessionListShowsSessionFoldersAndPickingACompleteOneEnablesPrint()
		{
			WriteAll();
			// A second session with no recordings, and an Archive folder that must not appear in
			// the list.
			Directory.CreateDirectory(Path.Combine(root, "PlieWizard", "9012_20261201"));
			Directory.CreateDirectory(Path.Combine(root, "PlieWizard", "Archive"));
			RunDialog("en-US", form =>
			{
				var list = Control<ComboBox>(form, "SerialNumberComboBox");
				Assert.Equal(new[] { Session, "9012_20261201" }, list.Items.Cast<string>().OrderBy(name => name));
				// Picking the empty session raises the four boxes checked at the end and disables
				// Print.
				list.SelectedItem = "9012_20261201";
				Assert.False(Control<Button>(form, "PrintBtn").Enabled);
				list.SelectedItem = Session;
				Assert.True(Control<Button>(form, "PrintBtn").Enabled);
			}, true);
			Assert.Equal(new[] { "SlowFileMissing", "NormalFileMissing", "FastFileMissing", "TwoFilesRequired" }.Select(rm.GetString), messages);
		}

		[Fact]
		public void PrintWithoutLastNameAsksForPatientAndPrintsNothing()
		{
			WriteAll();
			var before = Pdfs();
			RunDialog("en-US", form =>
			{
				Control<TextBox>(form, "textBoxFirstName").Text = "Maria";
				Control<Button>(form, "PrintBtn").PerformClick();
			});
			// Only the prompt for patient details appears.
			Assert.Equal(new[] { "Enter Patient Information" }, messages);
			// Leaves time for a print job to appear before checking that none did.
			Thread.Sleep(2000);
			Assert.Empty(Pdfs().Except(before));
		}

		[Fact]
		public void SettingsFilePrefillsPractitioner()
		{
			// The path the dialog reads, with its backslashes mapped as MONO_IOMAP does.
			var file = (Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) + @"\PlieWizard\Plie-settings.xml").Replace('\\', '/');
			// Recorded so that cleanup deletes the folder only if this test created it.
			var folderMade = !Directory.Exists(Path.GetDirectoryName(file));
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllText(file, "<?xml version=\"1.0\"?><Plie><Settings Company=\"Acme Gait\" PractitionerLastName=\"Lee\" PractitionerFirstName=\"Ann\" Street1=\"1 Main St\" City=\"Springfield\" Zip=\"12345\" ChartType=\"Lines\" /></Plie>");
			try
			{
				WriteAll();
				// de-DE shows the prefilled fields with the state box hidden, and ChartType
				// "Lines" is expected to end as "Columns-2D".
				RunDialog("de-DE", form =>
				{
					Assert.Equal(new[] { "Acme Gait", "Lee", "Ann", "1 Main St", "Springfield", "", "12345" },
						new[] { "textBoxCompany", "textBoxPractitionerLastName", "textBoxPractitionerFirstName", "textBoxStreet1", "textBoxCity", "textBoxState", "textBoxZip" }
							.Select(name => Control<TextBox>(form, name).Text));
					Assert.False(Control<TextBox>(form, "textBoxState").Visible);
					Assert.Equal("Columns-2D", form.chartType);
				});
			}
			finally
			{
				File.Delete(file);
				if (folderMade)
					Directory.Delete(Path.GetDirectoryName(file));
			}
		}

		[Fact]
		public void LocalizeFindsEveryResourceInEnglishForAnyCulture()
		{
			var calls = LocalizeCalls();
			// Guards against the regex quietly matching nothing after MainWindow's source changes.
			Assert.True(calls.Count > 40);
			foreach (var call in calls)
			{
				var english = rm.GetString(call.Value, CultureInfo.GetCultureInfo("en-US"));
				Assert.False(string.IsNullOrEmpty(english), call.Value);
				// de-DE must give the same string as en-US, so these keys resolve to English
				// whatever the culture.
				Assert.Equal(english, rm.GetString(call.Value, CultureInfo.GetCultureInfo("de-DE")));
			}
		}
	}
}
