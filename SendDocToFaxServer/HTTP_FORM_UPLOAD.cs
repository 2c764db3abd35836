/*
 * Sends one multipart/form-data POST that carries optional form fields and an optional file
 * stream. It reports progress through a callback and returns the value of the response's
 * x-UploadResponse header. While the request runs, the caller's HttpWebRequest variable refers to
 * it, and the variable is null again once upload returns. A failure returns null and leaves
 * details in last_error_str and, for web errors, in web_exception_status. A static count of
 * consecutive failures decides when to force a garbage collection.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Collections.Specialized;

namespace TalriVia
{
    class HTTP_FORM_UPLOAD
    {
        /// <summary>
        /// Receives percentages from 0 to 98. File progress is capped at 95, and 98 is reported
        /// once the server has answered.
        /// </summary>
        public delegate void UPDATE_PERCENT_UPLOADED(int percent_uploaded);
        private const int UPLOAD_PERCENT_COMPLETE_MAX = 95;
        private const int FINAL_PERCENT_COMPLETE_MAX = 98;
        /// <summary>
        /// Shared by every instance of this class. Each success resets it and each failure
        /// increments it; reaching 10 triggers GC.Collect and a reset.
        /// </summary>
        static int failed_send_count = 0;

        /// <summary>
        /// Holds the message of the last failure; for web errors the inner exception's message is
        /// appended.
        /// </summary>
        public string last_error_str;
        public WebExceptionStatus web_exception_status;

        /// <summary>
        /// The callback must be non-null, because it is called after the response even when
        /// fileData is null. fileData must report a Length, which feeds both Content-Length and the
        /// percentage.
        /// </summary>
        public string upload(ref HttpWebRequest http, Uri requestUri, NameValueCollection postData, Stream fileData, string fileName, string fileContentType, UPDATE_PERCENT_UPLOADED update_percent_uploaded)
        {
            string response = null;

            Program.log_write("UPLOAD to " + requestUri.OriginalString);

            try
            {
                // Create 'boundary'
                // like this '------.4F2126D0', but
                // append ticks, so like this '------.6350993027675548EA'
                string boundary = "------." + DateTime.UtcNow.Ticks.ToString("X");

                // Assigning the ref parameter here lets the caller's variable reach the request
                // while the body is written and the response awaited.
                http = (HttpWebRequest)WebRequest.Create(requestUri);
                http.Method = "POST";
                http.ContentType = "multipart/form-data; boundary=" + boundary;
                http.UserAgent = Program.USER_AGENT;

                StringBuilder formData = new StringBuilder();

                // Write form fields
                if (postData != null)
                {
                    foreach (string key in postData.AllKeys)
                    {
                        string[] values = postData.GetValues(key);
                        if (values != null)
                        {
                            foreach (string value in values)
                            {
                                // Each value of a multi-valued key becomes its own part with the
                                // same name. For example, key "To" with values "a" and "b" yields
                                // two parts.
                                formData.AppendFormat("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n", boundary, key, value);
                            }
                        }
                    }
                }

                // Write file field & bookend with boundary
                if (fileData != null)
                {
                    // Only the file part's header is written here; its bytes are streamed later,
                    // between mime and fileEnd.
                    formData.AppendFormat("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{2}\"\r\nContent-Type: {3}\r\n\r\n", boundary, "File", fileName, fileContentType);
                }
                byte[] mime = Encoding.UTF8.GetBytes(formData.ToString());
                string bookend = "\r\n--" + boundary + "--\r\n";
                byte[] fileEnd = Encoding.ASCII.GetBytes(bookend);

                Program.log_write("UPLOAD MIME\r\n" + formData + "(file content)" + bookend);

                // Set the http request body content length
                http.ContentLength = mime.Length + (fileData != null ? fileData.Length : 0) + fileEnd.Length;

                using (Stream rs = http.GetRequestStream())
                {
                    rs.Write(mime, 0, mime.Length);
                    if (fileData != null)
                    {
                        // Upload the file data to the request stream
                        int total_bytes_written = 0;
                        // A file under 8192 bytes gets a buffer of its exact size. An empty file
                        // gives a zero-length buffer, so the first Read returns 0 and the loop
                        // reports no progress.
                        byte[] buffer = new byte[Math.Min(8192, (int)fileData.Length)]; // Just use 8K memory buffer and send as needed. 
                        int bytes_read;
                        while ((bytes_read = fileData.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            rs.Write(buffer, 0, bytes_read);
                            total_bytes_written += bytes_read;
                            // The long cast keeps total_bytes_written * 100 from overflowing int
                            // for files past about 21 MB. For example, 8192 of 1,000,000 bytes
                            // gives 819200 / 1000000 = 0 percent.
                            int percent = (int)(((long)total_bytes_written * 100) / fileData.Length);
                            if (percent > UPLOAD_PERCENT_COMPLETE_MAX)
                            {
                                percent = UPLOAD_PERCENT_COMPLETE_MAX;
                            }
                            update_percent_uploaded(percent);
                        }
                        // Marks the end of the file data at 95, leaving the step to 98 for the
                        // response stage.
                        update_percent_uploaded(UPLOAD_PERCENT_COMPLETE_MAX);
                    }

                    // Write close boundary
                    rs.Write(fileEnd, 0, fileEnd.Length);
                    rs.Close();
                    // GetResponse is called only after the closing boundary is written and the
                    // stream is closed, so the server receives the complete body before it
                    // answers.
                    using (WebResponse wr = http.GetResponse())
                    {
                        // Get our custom upload response header
                        response = wr.Headers["x-UploadResponse"];
                        Program.log_write("UPLOAD x-UploadResponse: " + (response == null ? "?" : response));
                        wr.Close();
                    }
                    update_percent_uploaded(FINAL_PERCENT_COMPLETE_MAX);
                }

                http = null;

                // Collect garbage after a success only if earlier sends failed
                if (System.Threading.Interlocked.Exchange(ref failed_send_count, 0) > 0)
                {
                    GC.Collect();
                }
                return response;
            }
            catch (WebException wex)
            {
                web_exception_status = wex.Status;
                last_error_str = wex.Message;
                if (wex.InnerException != null)
                {
                    last_error_str += ".\r\n\r\n" + wex.InnerException.Message + ".";
                }
                if (wex.Response != null)
                {
                    // Closing the error response releases its connection.
                    wex.Response.Close();
                }
            }
            catch (Exception ex)
            {
                last_error_str = ex.Message;
            }
            finally
            {
                // Runs on success too, before the return value reaches the caller.
                http = null;
                Program.log_write("UPLOAD result: " + (last_error_str == null ? "Ok" : last_error_str));
            }

            // Collect garbage only after repeated failures
            if (System.Threading.Interlocked.Increment(ref failed_send_count) >= 10)
            {
                System.Threading.Interlocked.Exchange(ref failed_send_count, 0);
                GC.Collect();
            }
            return null;
        }
    }
}
