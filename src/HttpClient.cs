/*
 * Sends single HTTP requests to one fixed URI through HttpWebRequest, adding a Basic authorization
 * header built from the credentials. POST and PUT go through Upload, which uses the asynchronous
 * request API and a thread-pool wait that aborts the request when the request stream or the
 * response takes longer than Timeout. Such an abort surfaces as a WebException. GET and DELETE use
 * the synchronous API with the request's own timeout. Every method creates a fresh request, so one
 * instance can serve several calls to the same URI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace BraroNia.Network
{
    public class HttpClient
    {
        public readonly string Uri;
        public NetworkCredential Credentials;
        /// <summary>
        /// Milliseconds; the request timeout for GET and DELETE, and for uploads the limit of each
        /// of the two waits.
        /// </summary>
        public int Timeout = 50000;

        public HttpClient(string uri)
        {
            Uri = uri;
        }

        public void Post(Dictionary<string, string> content)
        {
            // A fresh random boundary per post; it must match the one named in the content type,
            // or the server cannot split the parts.
            string boundary = MultiPartFormDataCreator.CreateFormDataBoundary();
            byte[] payload = MultiPartFormDataCreator.CreateFormData(content, boundary);
            Post("multipart/form-data; boundary="+boundary, payload);
        }

        public void Post(string contentType, string content)
        {
            Post(contentType, Encoding.UTF8.GetBytes(content));
        }

        public void Post(string contentType, byte[] content)
        {
            HttpWebRequest request = CreateRequest();
            request.Method = "POST";
            Upload(request, contentType, content);
        }

        public void Put(string contentType, string content)
        {
            Put(contentType, Encoding.UTF8.GetBytes(content));
        }

        public void Put(string contentType, byte[] content)
        {
            HttpWebRequest request = CreateRequest();
            request.Method = "PUT";
            Upload(request, contentType, content);
        }

        public string Get()
        {
            HttpWebRequest request = CreateRequest();
            request.Method = "GET";
            request.Timeout = Timeout;
            return GetResponseString(request);
        }

        public void Delete()
        {
            HttpWebRequest request = CreateRequest();
            request.Method = "DELETE";
            request.Timeout = Timeout;
            request.AllowWriteStreamBuffering = true;
            GetResponse(request);
        }

        /// <summary>
        /// Waits in two phases, each limited by Timeout: first for the request stream, then, after
        /// the whole payload is written, for the response; with Timeout 1000 each phase may last
        /// about one second before the request is aborted.
        /// </summary>
        protected virtual void Upload(HttpWebRequest request, string contentType, byte[] content)
        {
            request.ContentType = contentType;
            request.ContentLength = content.Length;
            request.SendChunked = true;

            // Use the async API to send the payload.
            // Considering the part of the upload between the BeginGetRequestStream() and the writing to the stream:
            // If a proxy takes too long, or is unavailable, or a DNS lookup takes too long, the operation in BeginGetRequestStream would take too long, and the synchronous version will eventually throw an exception and leave the process in the Uploading state forever, while this version can be aborted.
            IAsyncResult requestResult = request.BeginGetRequestStream(null, null);
            var timeoutBeginGetRequestStreamResult = ApplyTimeout(requestResult, request);
            // Returns once the stream is ready or the timeout callback has aborted the request;
            // after an abort, EndGetRequestStream in SendPayload throws.
            requestResult.AsyncWaitHandle.WaitOne();
            // Downside: One more thread is spawned while a request is open.
            timeoutBeginGetRequestStreamResult.Unregister(null);

            SendPayload(requestResult, request, content);

            IAsyncResult responseResult = request.BeginGetResponse(null, null);
            var timeoutBeginGetResponseResult = ApplyTimeout(responseResult, request);
            responseResult.AsyncWaitHandle.WaitOne();
            timeoutBeginGetResponseResult.Unregister(null);

            // The response is only closed, never read; an HTTP error status surfaces as a
            // WebException from EndGetResponse.
            GetAsyncResponse(responseResult, request);
        }

        void SendPayload(IAsyncResult requestResult, HttpWebRequest request, byte[] payload)
        {
            HandleAborted(() =>
            {
                using (Stream stream = request.EndGetRequestStream(requestResult))
                {
                    stream.Write(payload, 0, payload.Length);
                }
            });
        }

        void GetAsyncResponse(IAsyncResult responseResult, HttpWebRequest request)
        {
            HandleAborted(() =>
            {
                using (request.EndGetResponse(responseResult))
                { 
                };
            });
        }

        /// <summary>
        /// A WebException whose message mentions aborted, as after the timeout callback calls
        /// Abort, is rethrown as one naming the timeout with the original inside; other exceptions
        /// pass through unchanged.
        /// </summary>
        void HandleAborted(Action action)
        {
            try
            {
                action.Invoke();
            }
            catch (WebException we) {
                // Some errors (connections refused) appear as Exceptions, while others appear as WebExceptions: timeouts, or host not found.
                // Timeouts are handled as abortion for the being with the current implementation.
                if (we.Message.Contains ("aborted", StringComparison.OrdinalIgnoreCase))
                    throw new WebException ("Aborted due to timeout", we);
                else
                    throw;
            }
        }

        HttpWebRequest CreateRequest()
        {
            try
            {
                // The body goes out without waiting for a 100 Continue reply, the payload is not
                // buffered, and redirects are not followed.
                HttpWebRequest request = WebRequest.CreateDefault(new Uri(Uri)) as HttpWebRequest;
                request.ServicePoint.Expect100Continue = false;
                request.AllowWriteStreamBuffering = false;
                request.AllowAutoRedirect = false;
                SetBasicAuthHeader(request);
                return request;
            }
            catch (Exception ue)
            {
                // Prints the message, e.g. of a UriFormatException for a malformed Uri, then
                // rethrows it unchanged.
                Console.WriteLine(ue.Message);
                throw;
            }
        }

        /// <summary>
        /// The callback runs once, when the handle is signalled or Timeout expires; only expiry
        /// aborts the request, which also wakes the waiting WaitOne.
        /// </summary>
        RegisteredWaitHandle ApplyTimeout(IAsyncResult asyncResult, HttpWebRequest request)
        {
            return ThreadPool.RegisterWaitForSingleObject(asyncResult.AsyncWaitHandle, (state, timedOut) =>
            {
                if (timedOut)
                {
                    request.Abort();
                }
            }, null, Timeout, true); // Execute only once!
        }

        /// <summary>
        /// Reads the whole body as one string.
        /// </summary>
        static string GetResponseString(HttpWebRequest request)
        {
            using (WebResponse response = request.GetResponse())
            {
                using (Stream stream = response.GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    };
                }
            }
        }

        static void GetResponse(HttpWebRequest request)
        {
            using (WebResponse response = request.GetResponse())
            { };
        }

        /// <summary>
        /// Sets the header directly, so the credentials go with the first request without waiting
        /// for a challenge; user and password are joined by a colon, UTF-8 encoded and Base64
        /// encoded. Without credentials no header is sent.
        /// </summary>
        void SetBasicAuthHeader(HttpWebRequest request)
        {
            if (Credentials == null) return;

            string authInfo = Credentials.UserName + ":" + Credentials.Password;
            authInfo = Convert.ToBase64String(Encoding.UTF8.GetBytes(authInfo));
            request.Headers["Authorization"] = "Basic " + authInfo;
        }
    }
}
