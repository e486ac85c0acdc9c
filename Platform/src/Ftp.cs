/*
 * Wraps FtpWebRequest for three FTP operations against a URI built by CreateUri: listing names
 * with NLST, downloading a file with RETR into a byte list, and uploading with STOR. Directory and
 * Download block on GetResponse and return their results directly. Upload returns once the request
 * stream has been asked for, and the work continues on two callbacks. The first callback writes
 * the data and reports progress, then starts the wait for the response. The second callback fires
 * Completed with null on success, or with the caught exception. An FtpUpload instance carries the
 * data, request and handlers across both callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

using FrameworkExtensions;

namespace Platform
{
    public static class Ftp
    {
        /// <summary>
        /// The separator NLST uses between names in its reply.
        /// </summary>
        static readonly string NewLine = "\r\n";

        /// <summary>
        /// Returns a list of file names
        /// </summary>
        public static IList<string> Directory(string server, string path, string user, string pass, uint port = 0)
        {
            // CreateUri throws on a null or blank server before any request is made, and port 0
            // leaves the port out of the URI.
            var uri = CreateUri(server, path, port);

            var request = (FtpWebRequest)WebRequest.Create(uri);
            request.Method = "NLST";
            request.Credentials = new NetworkCredential(user, pass);
            var response = (FtpWebResponse)request.GetResponse();
            string names;
            using (Stream responseStream = response.GetResponseStream())
            {
                using (StreamReader reader = new StreamReader(responseStream))
                {
                    // The whole listing is read into one string before it is split.
                    names = reader.ReadToEnd();
                }
            }

            // A blank listing gives an empty array rather than a single empty name.
            if (names.IsNullOrBlank())
            {
                return new string[0];
            }

            // Example: the reply "a.txt\r\n.hidden\r\nb.txt\r\n" yields a.txt and b.txt.
            var list = new List<string>();
            // NLST returns one name per CRLF-terminated line, and empty lines are skipped.
            foreach (string item in names.Split(new string[] { NewLine }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Dot-prefixed entries are dropped, so hidden files do not appear in the list.
                if (!item.StartsWith("."))
                {
                    list.Add(item);
                }
            }

            return list;
        }

        /// <summary>
        /// length is the expected total size in bytes. Progress is computed only when it is
        /// positive, so with the default 0 the progress action is never used.
        /// </summary>
        public static IList<byte> Download(string server, string path, string user, string pass, int length = 0, Action<double> progress = null, uint port = 0)
        {
            var uri = CreateUri(server, path, port);

            var request = (FtpWebRequest)WebRequest.Create(uri);
            request.Method = "RETR";
            request.Credentials = new NetworkCredential(user, pass);
            var response = (FtpWebResponse)request.GetResponse();

            var list = new List<byte>();
            var buffer = new byte[0x800];
            using (Stream responseStream = response.GetResponseStream())
            {
                while (true)
                {
                    // Read may return fewer bytes than the buffer holds, so only the first count
                    // bytes are copied.
                    int count = responseStream.Read(buffer, 0, buffer.Length);
                    // A read of 0 bytes marks the end of the stream.
                    if (count == 0)
                    {
                        break;
                    }
                    for (int i = 0; i < count; i++)
                    {
                        list.Add(buffer[i]);
                    }
                    if (length > 0)
                    {
                        // The ratio uses the bytes received so far. With length 5000, two full
                        // reads give 4096/5000 = 0.8192. The ratio exceeds 1 if more bytes arrive
                        // than length says.
                        progress.Fire((double)list.Count / (double)length);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Failures after the request stream is requested are not thrown to the caller but passed
        /// to completed from a callback.
        /// </summary>
        public static void Upload(IList<byte> data, string server, string path, string user, string pass, Action<double> progress, Action<Exception> completed, uint port = 0)
        {
            var uri = CreateUri(server, path, port);

            var upload = new FtpUpload
            {
                Data = data.ToArray(),
                Request = (FtpWebRequest)WebRequest.Create(uri),
                Progress = progress,
                Completed = completed,
            };
            upload.Request.Method = "STOR";

            upload.Request.Credentials = new NetworkCredential(user, pass);
            // The FtpUpload is passed as the async state so the callback can recover the data,
            // request and handlers.
            upload.Request.BeginGetRequestStream(new AsyncCallback(EndGetStreamCallback), upload);
        }

        /// <summary>
        /// Per-upload state, one instance per Upload call, shared by both callbacks.
        /// </summary>
        class FtpUpload
        {
            public byte[] Data { get; set; }

            public FtpWebRequest Request { get; set; }

            public Action<double> Progress { get; set; }

            public Action<Exception> Completed { get; set; }
        }

        static void EndGetStreamCallback(IAsyncResult ar)
        {
            // AsyncState is the FtpUpload that Upload passed to BeginGetRequestStream.
            var state = ar.AsyncState as FtpUpload;
            try
            {
                using (Stream requestStream = state.Request.EndGetRequestStream(ar))
                {
                    // Copy the file contents to the request stream.
                    int bytesUploaded = 0;
                    // With empty data the loop does not run, so no progress is reported, but the
                    // response is still requested.
                    while (bytesUploaded < state.Data.Length)
                    {
                        // Uploads in blocks of at most 2048 bytes so progress is reported after
                        // each block. Example: 5000 bytes gives 2048, 2048 and then 904, reporting
                        // about 0.41, 0.82 and 1.0.
                        int blockSize = Math.Min(2048, state.Data.Length - bytesUploaded);
                        requestStream.Write(state.Data, bytesUploaded, blockSize);
                        bytesUploaded += blockSize;

                        state.Progress.Fire((double)bytesUploaded / (double)state.Data.Length);
                    }
                }

                // The upload only counts as complete once the server's response arrives, so
                // Completed is raised from the response callback rather than here.
                state.Request.BeginGetResponse(new AsyncCallback(EndGetResponseCallback), state);
            }
            catch (Exception e)
            {
                // Errors from the stream, the writes or starting the response wait all land here,
                // and the exception is handed to Completed.
                Console.WriteLine("Could not get the request stream.");
                state.Completed.Fire(e);
            }
        }

        static void EndGetResponseCallback(IAsyncResult ar)
        {
            var state = ar.AsyncState as FtpUpload;
            FtpWebResponse response = null;
            try
            {
                // EndGetResponse throws if the server rejected the transfer. The response is
                // closed at once because only that outcome is needed.
                response = (FtpWebResponse)state.Request.EndGetResponse(ar);
                response.Close();

                state.Completed.Fire(null);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error getting response.");
                state.Completed.Fire(e);
            }
        }

        public static Uri CreateUri(string server, string path = null, uint port = 0)
        {
            if (server == null)
            {
                throw new ArgumentNullException("server");
            }

            server = server.Trim();
            if (server == string.Empty)
            {
                throw new ArgumentException("Server name is blank", "server");
            }

            // A blank path is treated as no path, so the URI is just the server.
            if (path.IsNullOrBlank())
            {
                path = null;
            }

            string url = null;

            // port is unsigned, so these four branches cover every combination and url is always
            // set before the Uri is built.
            if (path == null && port == 0)
            {
                url = "ftp://{0}".Using(server);
            }
            else if (path == null && port > 0)
            {
                url = "ftp://{0}:{1}".Using(server, port);
            }
            else if (path != null && port == 0)
            {
                url = "ftp://{0}/{1}".Using(server, path);
            }
            else if (path != null && port > 0)
            {
                url = "ftp://{0}:{1}/{2}".Using(server, port, path);
            }

            return new Uri(url);
        }
    }
}
