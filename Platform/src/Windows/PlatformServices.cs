/*
 * Provides the Windows desktop versions of the platform services. Byte storage is kept as files
 * under the user's application data folder, and prompts appear as a modal message box for OK or
 * OK/Cancel choices. FTP calls are handed on to Ftp. All storage methods build their paths through
 * GetDesktopPath, which creates folders only when data is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using FrameworkExtensions;

namespace Platform.Windows
{
    public class PlatformServices : global::Platform.PlatformServices
    {
        public override bool HasLocalStorage(StorageType type, string name)
        {
            // Only checks whether the file exists; create is false, so asking never makes
            // directories.
            return File.Exists(GetDesktopPath(type, name, create: false));
        }

        public override IList<byte> GetLocalStorage(StorageType type, string name)
        {
            // A missing file gives null, which callers can tell apart from the empty array an
            // empty file yields.
            if (HasLocalStorage(type, name))
                return File.ReadAllBytes(GetDesktopPath(type, name, create: false));

            return null;
        }

        public override void SetLocalStorage(StorageType type, string name, IList<byte> data)
        {
            // A null payload deletes the stored file if there is one, so a later GetLocalStorage
            // for that name returns null.
            if (data == null)
            {
                if (HasLocalStorage(type, name))
                    File.Delete(GetDesktopPath(type, name, create: false));
            }
            else
            {
                // The folder chain is created first; WriteAllBytes then replaces any earlier file
                // in full.
                File.WriteAllBytes(GetDesktopPath(type, name, create: true), data.ToArray());
            }
        }

        public string CompanyName { get; set; }
        public string ApplicationName { get; set; }

        /// <summary>
        /// Builds the path as ApplicationData\[CompanyName]\[ApplicationName]\Cache\name (System
        /// for system storage), leaving out any blank name part. Any other storage type throws.
        /// </summary>
        private string GetDesktopPath(StorageType type, string name, bool create)
        {
            // ApplicationData is the current user's roaming application data folder.
            string path = System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

            if (CompanyName.IsNotNullOrBlank())
                path = Path.Combine(path, CompanyName);

            if (ApplicationName.IsNotNullOrBlank())
                path = Path.Combine(path, ApplicationName);

            switch (type)
            {
                case StorageType.Cache:     path = Path.Combine(path, "Cache"); break;
                case StorageType.System:    path = Path.Combine(path, "System"); break;
                default:                    throw new InvalidOperationException("Unsupported storage type");
            }

            if (create)
            {
                // CreateDirectory also creates any missing parents, so the company, application
                // and storage folders are made in one call.
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
            }

            // name is appended unchecked; Path.Combine returns name alone if it is a rooted path.
            path = Path.Combine(path, name);

            return path;
        }

        /// <summary>
        /// Only two button sets are mapped: a lone "OK", and "Cancel" with the single option "OK",
        /// where Cancel is the default button. Any other combination fails the diagnostic check and
        /// reports the cancel text without showing a box.
        /// </summary>
        public override void ModalUserMessage(Action<string> handler, string title, string message, string cancel, params string[] options)
        {
            MessageBoxButtons buttons;
            MessageBoxDefaultButton defaultButton;

            if (cancel == "OK" && options.Length == 0)
            {
                buttons = MessageBoxButtons.OK;
                defaultButton = MessageBoxDefaultButton.Button1;
            }
            else if (cancel == "Cancel" && options.Length == 1 && options[0] == "OK")
            {
                buttons = MessageBoxButtons.OKCancel;
                defaultButton = MessageBoxDefaultButton.Button2;
            }
            else
            {
                Diagnostics.Fail();
                handler.Invoke(cancel);
                return;
            }

            var result = MessageBox.Show(message, title, buttons, MessageBoxIcon.Question, defaultButton);
            // The handler receives the name of the clicked DialogResult, such as "OK" or "Cancel",
            // which matches the labels accepted above.
            handler.Invoke(result.ToString());
        }

        public override bool IsInternetConnected
        {
            // Reported as connected without any check.
            get { return true; }
        }

        public override IList<string> FtpDirectory(string server, string path, string user, string pass, uint port)
        {
            // The FTP members pass their arguments unchanged to Ftp.
            return Ftp.Directory(server, path, user, pass, port);
        }

        public override IList<byte> FtpDownload(string server, string path, string user, string pass, int length, Action<double> progress, uint port)
        {
            return Ftp.Download(server, path, user, pass, length, progress, port);
        }

        public override void FtpUpload(IList<byte> data, string server, string path, string user, string pass, Action<double> progress, Action<Exception> completed, uint port)
        {
            Ftp.Upload(data, server, path, user, pass, progress, completed, port);
        }
    }
}
