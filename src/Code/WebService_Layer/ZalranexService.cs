/*
 * Wraps each call of a JSON web service in one public method that builds a relative path and query
 * string and hands it to Send. Send joins that path to the configured base URL and attaches Basic
 * credentials from the same config on every request. It writes any body and deserializes the JSON
 * reply into the requested type. An HTTP error reply is turned by DescribeError into an exception
 * whose message is the service's own error descriptions, or the status description when none can
 * be read. Each call builds its own request, and the only shared state is the read-only config.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using ElveRel.Code.Common_Layer;
using Newtonsoft.Json;

namespace ElveRel.Code.WebService_Layer
{
    /// <summary>
    /// One method per call of the PIM web service. Every call authenticates with the configured
    /// user; an error reply becomes an exception carrying the service's own descriptions.
    /// </summary>
    public class ZalranexService
    {
        #region Fields

        /// <summary>
        /// Read on every call, so the base URL and credentials are taken from it fresh each time.
        /// </summary>
        private readonly Config _config;

        #endregion

        #region Constructors

        public ZalranexService(Config config)
        {
            _config = config;
        }

        #endregion

        #region Jobs

        public JobModel StartJob(CurrentTaskType taskType, string palletCode, bool? includeValues, byte[] workbook)
        {
            // The enum is formatted by name. A null pallet code becomes an empty parameter and a
            // null includeValues is sent as false, so the query always carries all three keys. For
            // example, a code "A B" is sent as "A%20B".
            string query = string.Format("jobs?task={0}&palletCode={1}&includeValues={2}", taskType,
                Uri.EscapeDataString(palletCode ?? ""), includeValues == true ? "true" : "false");
            // A missing workbook is still posted, as an empty body with ContentLength 0, because
            // Send skips writing only when the body itself is null.
            return Send<JobModel>("POST", query, workbook ?? new byte[0], "application/octet-stream");
        }

        public JobStatus GetJobStatus(string jobId)
        {
            return Send<JobStatus>("GET", "jobs/" + Uri.EscapeDataString(jobId));
        }

        public FilesProducedFileModel GetJobFile(string jobId)
        {
            return Send<FilesProducedFileModel>("GET", "jobs/" + Uri.EscapeDataString(jobId) + "/file");
        }

        public void AbortJob(string jobId)
        {
            // The reply is deserialized as object and discarded; an error reply still throws from
            // Send.
            Send<object>("DELETE", "jobs/" + Uri.EscapeDataString(jobId));
        }

        #endregion

        #region Metadata, users and files

        public CercaFullMetadataModel GetMetadata(IEnumerable<string> unitIds)
        {
            // The ids are sent as a JSON array, e.g. ["U1","U2"]. ToList throws on a null sequence
            // before any request is made.
            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(unitIds.ToList()));
            return Send<CercaFullMetadataModel>("POST", "metadata", body, "application/json");
        }

        public StoricoAsOiListModel GetHistory(string unitId)
        {
            return Send<StoricoAsOiListModel>("GET", "metadata/" + Uri.EscapeDataString(unitId) + "/history");
        }

        public Utente GetUser(string name)
        {
            return Send<Utente>("GET", "users/" + Uri.EscapeDataString(name));
        }

        public GerarchiaListRootsModel GetHierarchyRoots()
        {
            return Send<GerarchiaListRootsModel>("GET", "hierarchy/roots");
        }

        public FilesProducedModel GetProducedFiles()
        {
            return Send<FilesProducedModel>("GET", "files");
        }

        /// <summary>
        /// The service marks the file as downloaded when it hands it out.
        /// </summary>
        public FilesProducedFileModel GetProducedFile(string fileId)
        {
            return Send<FilesProducedFileModel>("GET", "files/" + Uri.EscapeDataString(fileId));
        }

        #endregion

        #region Transport

        private T Send<T>(string method, string path, byte[] body = null, string contentType = null)
        {
            string baseUrl = _config.ServiceURL.EndsWith("/") ? _config.ServiceURL : _config.ServiceURL + "/";
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(baseUrl + path);
            request.Method = method;
            request.Accept = "application/json";
            // Sent up front: the service answers 401 rather than challenging, so the usual
            // challenge round-trip would never carry the credentials.
            request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(
                Encoding.UTF8.GetBytes(_config.UserName + ":" + _config.Password));

            // The body has to be written before GetResponse is called. Calls that pass no body
            // send no content type or length.
            if (body != null)
            {
                request.ContentType = contentType;
                request.ContentLength = body.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }

            try
            {
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    // The body is read to the end and then deserialized into T.
                    return JsonConvert.DeserializeObject<T>(ReadBody(response));
                }
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                // Only failures that carry an HTTP reply reach here; WebExceptions without a
                // response, such as timeouts or refused connections, propagate unchanged. The
                // error body is read before the response is disposed, and the original exception
                // is kept as the inner one.
                using (HttpWebResponse response = (HttpWebResponse)ex.Response)
                {
                    throw new Exception(DescribeError(response.StatusDescription, ReadBody(response)), ex);
                }
            }
        }

        private static string ReadBody(WebResponse response)
        {
            // Read as UTF-8 whatever charset the response headers name.
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// The descriptions of the service's error reply, or the HTTP status when the reply is not
        /// one.
        /// </summary>
        private static string DescribeError(string statusDescription, string body)
        {
            try
            {
                ErrorMessagesModel errors = JsonConvert.DeserializeObject<ErrorMessagesModel>(body);
                // A body that parses to null or to a model with no messages falls through to the
                // status description as well.
                if (errors != null && errors.Messages != null && errors.Messages.Count > 0)
                {
                    // Several messages become one line each in the exception text.
                    return string.Join(Environment.NewLine, errors.Messages.Select(m => m.ErrorDescription));
                }
            }
            catch (JsonException)
            {
                // Not an error model: the status says what went wrong.
            }

            return statusDescription;
        }

        #endregion
    }
}
