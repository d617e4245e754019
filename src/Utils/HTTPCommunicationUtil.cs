/*
 * Wraps HttpClient calls against one base address, attaching a bearer token and renewing it when
 * needed. Each Send method builds a fresh client and appends the relative request path to the base
 * address. On a 401 response it calls AuthorizeAsync, which fetches a new token through GetToken
 * into _curToken, then repeats the call once with re-authorization switched off. Text results come
 * back as HTTPResult, while the stream, byte and quick variants return null on failure. The
 * constructor also sets process-wide TLS options and registers a certificate check that records
 * failures in LastError.
 */
using DianaRestClient.JSON;
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace DianaRestClient.Utils
{
    internal class HTTPCommunicationUtil
    {
        /// <summary>
        /// Token value captured by Authorize before it takes the lock, compared inside the lock to
        /// tell whether _curToken was already replaced.
        /// </summary>
        private string _prevToken;
        /// <summary>
        /// Bearer token sent by every Send method except SendQuickGetRequest; null until the first
        /// successful authorization.
        /// </summary>
        private string _curToken;

        /// <summary>
        /// Joined to each request path by plain concatenation, for example a base ending in a slash
        /// plus api/Authorization/token; no slash is added.
        /// </summary>
        private string _baseAddr;
        private string _login;
        /// <summary>
        /// Credentials sent in the token query. If either is null or empty, Authorize fails at once
        /// and a 401 is reported to the caller as an authorization error.
        /// </summary>
        private string _password;

        /// <summary>
        /// Held by Authorize while it checks and replaces _curToken.
        /// </summary>
        private object lockObj = new object();

        public enum CommunicationError
        {
            None,
            RemoteCertificateInvalid
        }

        /// <summary>
        /// Set to RemoteCertificateInvalid by the certificate callback; no code in this class sets
        /// it back to None.
        /// </summary>
        private CommunicationError _lastError;
        public CommunicationError LastError { get { return _lastError; } }

        public HTTPCommunicationUtil(string baseAddr, string login, string password)
        {
            _baseAddr = baseAddr;
            _login = login;
            _password = password;

            // ServicePointManager settings are process-wide, so this replaces the allowed protocol
            // set for every connection in the application, not just for this instance.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // Each new instance adds another handler to the same global callback.
            ServicePointManager.ServerCertificateValidationCallback +=
                new System.Net.Security.RemoteCertificateValidationCallback(ServerCertificateValidationCallback);
        }

        ~HTTPCommunicationUtil()
        {
            // Removes the delegate that matches this instance and method, undoing the
            // constructor's registration.
            ServicePointManager.ServerCertificateValidationCallback -=
                new System.Net.Security.RemoteCertificateValidationCallback(ServerCertificateValidationCallback);
        }

        /// <summary>
        /// Gzip-compresses the UTF-8 bytes of str into request content with a JSON content type and
        /// an explicit length. The GZipStream is opened with leaveOpen true and disposed before the
        /// read, so its final block is flushed into ms while ms stays usable.
        /// </summary>
        private StreamContent GetEncodedContent(string str)
        {
            try
            {
                var content = Encoding.UTF8.GetBytes(str);
                using (var ms = new MemoryStream())
                {
                    using (var gzip = new GZipStream(ms, CompressionMode.Compress, true))
                        gzip.Write(content, 0, content.Length);
                    // Rewinds and copies the compressed bytes into a separate array, so the
                    // returned content does not depend on ms, which is disposed when the using
                    // block ends.
                    ms.Position = 0;
                    var bytes = new byte[ms.Length];
                    ms.Read(bytes, 0, bytes.Length);

                    var msContent = new MemoryStream(bytes);

                    var newContent = new StreamContent(msContent);
                    newContent.Headers.Add("Content-Encoding", "gzip");
                    // The length is the compressed size, not the length of str.
                    newContent.Headers.ContentLength = msContent.Length;
                    newContent.Headers.Add("Content-Type", "application/json; charset=utf-8");

                    return newContent;
                }
            }
            catch (Exception)
            {
                // Any failure gives null content, which the callers pass on as a request with no
                // body.
                return null;
            }
        }

        /// <summary>
        /// Posts gzip-compressed JSON. A 2xx status puts the body in Result. A 401 triggers one
        /// re-authorization and a repeat with needAuthorize false, so a second 401 cannot loop. Any
        /// other status, or a repeated 401, returns both fields null. An exception returns its
        /// innermost message.
        /// </summary>
        public async Task<HTTPResult<string>> SendPostJSONRequest(string request, string json, bool needAuthorize = true)
        {
            // The handler decompresses gzip or deflate responses, so ReadAsStringAsync sees plain
            // text.
            var handler = new HttpClientHandler()
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };

            var httpClient = new HttpClient(handler);
            // The header is fixed when the client is built, which is why the retry needs a new
            // call (and a new client) to pick up the renewed token.
            if (!string.IsNullOrEmpty(_curToken))
                httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + _curToken);

            StreamContent content = null;
            // Null or empty json sends no body at all.
            if (!string.IsNullOrEmpty(json))
                content = GetEncodedContent(json);

            try
            {
                var res = await httpClient.PostAsync(_baseAddr + request, content);
                if (res.IsSuccessStatusCode)
                {
                    var result = new HTTPResult<string>();
                    result.Result = await res.Content.ReadAsStringAsync();
                    result.ExceptionMessage = null;

                    return result;
                }

                // Returns the fixed authorization-failure message when credentials are missing or
                // no token could be obtained.
                if (res.StatusCode == HttpStatusCode.Unauthorized & needAuthorize)
                {
                    if (!await AuthorizeAsync())
                        return new HTTPResult<string>() { Result = null, ExceptionMessage = "Ошибка авторизации" };

                    return await SendPostJSONRequest(request, json, false);
                }
            }
            catch (Exception ex)
            {
                return new HTTPResult<string>() { Result = null, ExceptionMessage = ex.GetBaseException().Message };
            }
            finally
            {
                // Runs only after any retry returns, because the recursive call is awaited inside
                // the try.
                httpClient.Dispose();
            }

            // Reached for non-success statuses other than a retried 401: no body and no message.
            return new HTTPResult<string>() { Result = null, ExceptionMessage = null };
        }

        /// <summary>
        /// Same flow as SendPostJSONRequest but with PUT, except that json is always compressed; an
        /// empty string still produces a gzip body.
        /// </summary>
        public async Task<HTTPResult<string>> SendPutJSONRequest(string request, string json, bool needAuthorize = true)
        {
            var handler = new HttpClientHandler()
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };

            var httpClient = new HttpClient(handler);
            if (!string.IsNullOrEmpty(_curToken))
                httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + _curToken);

            var content = GetEncodedContent(json);

            try
            {
                var res = await httpClient.PutAsync(_baseAddr + request, content);
                if (res.IsSuccessStatusCode)
                {
                    var result = new HTTPResult<string>();
                    result.Result = await res.Content.ReadAsStringAsync();
                    result.ExceptionMessage = null;

                    return result;
                }

                if (res.StatusCode == HttpStatusCode.Unauthorized & needAuthorize)
                {
                    if (!await AuthorizeAsync())
                        return new HTTPResult<string>() { Result = null, ExceptionMessage = "Ошибка авторизации" };

                    return await SendPutJSONRequest(request, json, false);
                }
            }
            catch (Exception ex)
            {
                return new HTTPResult<string>() { Result = null, ExceptionMessage = ex.GetBaseException().Message };
            }
            finally
            {
                httpClient.Dispose();
            }

            return new HTTPResult<string>() { Result = null, ExceptionMessage = null };
        }

        /// <summary>
        /// PUTs raw bytes without compression, content headers or a decompressing handler;
        /// otherwise it follows the same authorize-and-retry-once flow.
        /// </summary>
        public async Task<HTTPResult<string>> SendPutByteArrayRequest(string request, byte[] buffer, bool needAuthorize = true)
        {
            var httpClient = new HttpClient();

            if (_curToken != null && _curToken != "")
                httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + _curToken);

            // MemoryStream rejects a null buffer, and that throw happens before the try, so it
            // reaches the caller instead of becoming an ExceptionMessage.
            var content = new StreamContent(new MemoryStream(buffer));

            try
            {
                var res = await httpClient.PutAsync(_baseAddr + request, content);
                if (res.IsSuccessStatusCode)
                {
                    var result = new HTTPResult<string>();
                    result.Result = await res.Content.ReadAsStringAsync();
                    result.ExceptionMessage = null;

                    return result;
                }

                if (res.StatusCode == HttpStatusCode.Unauthorized & needAuthorize)
                {
                    if (!await AuthorizeAsync())
                        return new HTTPResult<string>() { Result = null, ExceptionMessage = "Ошибка авторизации" };

                    return await SendPutByteArrayRequest(request, buffer, false);
                }
            }
            catch (Exception ex)
            {
                return new HTTPResult<string>() { Result = null, ExceptionMessage = ex.GetBaseException().Message };
            }
            finally
            {
                httpClient.Dispose();
            }

            return new HTTPResult<string>() { Result = null, ExceptionMessage = null };
        }

        /// <summary>
        /// GET version of the same flow. GetToken calls it with needAuthorize false, so token
        /// requests never re-enter authorization.
        /// </summary>
        public async Task<HTTPResult<string>> SendGetRequest(string request, bool needAuthorize = true)
        {
            var handler = new HttpClientHandler()
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };

            var httpClient = new HttpClient(handler);

            if (!string.IsNullOrEmpty(_curToken))
                httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + _curToken);

            try
            {
                var res = await httpClient.GetAsync(_baseAddr + request);
                if (res.IsSuccessStatusCode)
                {
                    var result = new HTTPResult<string>();
                    result.Result = await res.Content.ReadAsStringAsync();
                    result.ExceptionMessage = null;

                    return result;
                }

                if (res.StatusCode == HttpStatusCode.Unauthorized & needAuthorize)
                {
                    if (!await AuthorizeAsync())
                        return new HTTPResult<string>() { Result = null, ExceptionMessage = "Ошибка авторизации" };

                    return await SendGetRequest(request, false);
                }
            }
            catch (Exception ex)
            {
                return new HTTPResult<string>() { Result = null, ExceptionMessage = ex.GetBaseException().Message };
            }
            finally
            {
                httpClient.Dispose();
            }

            return new HTTPResult<string>() { Result = null, ExceptionMessage = null };
        }

        /// <summary>
        /// GET with no bearer token, no retry and a 3-second timeout; returns null for any failure
        /// or non-success status instead of an error message.
        /// </summary>
        public async Task<string> SendQuickGetRequest(string request)
        {
            string result = null;
            var handler = new HttpClientHandler()
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };

            var httpClient = new HttpClient(handler);

            try
            {
                // A timeout surfaces as an exception that is swallowed below, so a slow server
                // also yields null.
                httpClient.Timeout = TimeSpan.FromMilliseconds(3000);

                var res = await httpClient.GetAsync(_baseAddr + request);
                if (res.IsSuccessStatusCode)
                    result = await res.Content.ReadAsStringAsync();

                return result;
            }
            catch (Exception)
            {
            }
            finally
            {
                httpClient.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Accepts a certificate only when there are no SSL policy errors, and records a rejection
        /// in _lastError. This lets callers tell it apart from other failures, which the Send
        /// methods report only as a message.
        /// </summary>
        private bool ServerCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors != SslPolicyErrors.None)
                _lastError = CommunicationError.RemoteCertificateInvalid;

            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Returns the response body as a stream on success and the retried result after a 401. It
        /// returns null for any other status or any exception.
        /// </summary>
        public async Task<Stream> SendGetStreamRequest(string request, bool needAuthorize = true)
        {
            Stream result = null;

            var handler = new HttpClientHandler()
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };

            var httpClient = new HttpClient(handler);

            if (!string.IsNullOrEmpty(_curToken))
                httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + _curToken);

            try
            {
                var res = await httpClient.GetAsync(_baseAddr + request);
                if (res.IsSuccessStatusCode)
                {
                    result = await res.Content.ReadAsStreamAsync();
                    return result;
                }

                if (res.StatusCode == HttpStatusCode.Unauthorized & needAuthorize)
                {
                    if (!await AuthorizeAsync())
                        return null;

                    // After the retry the value is returned through the final return, even if it
                    // is null.
                    result = await SendGetStreamRequest(request, false);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                httpClient.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Byte-array version of SendGetStreamRequest with the same null-on-failure rule; the whole
        /// body is buffered in memory.
        /// </summary>
        public async Task<byte[]> SendGetByteArrayRequest(string request, bool needAuthorize = true)
        {
            byte[] result = null;

            var handler = new HttpClientHandler()
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            };

            var httpClient = new HttpClient(handler);

            if (!string.IsNullOrEmpty(_curToken))
                httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + _curToken);

            try
            {
                var res = await httpClient.GetAsync(_baseAddr + request);
                if (res.IsSuccessStatusCode)
                {
                    result = await res.Content.ReadAsByteArrayAsync();
                    return result;
                }

                if (res.StatusCode == HttpStatusCode.Unauthorized & needAuthorize)
                {
                    if (!await AuthorizeAsync())
                        return null;

                    result = await SendGetByteArrayRequest(request, false);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                httpClient.Dispose();
            }

            return result;
        }

        /// <summary>
        /// Runs the blocking Authorize in a task started with Task.Factory.StartNew, so awaiting
        /// callers are not blocked while it waits for the token request.
        /// </summary>
        public async Task<bool> AuthorizeAsync()
        {
            return await Task<bool>.Factory.StartNew(() =>
            {
                return Authorize();
            });
        }

        /// <summary>
        /// Returns true when _curToken holds a usable token afterwards, and missing credentials
        /// fail at once. Inside the lock, if _curToken already differs from the _prevToken
        /// snapshot, the token counts as renewed and no request is made. Otherwise GetToken runs,
        /// and a null or empty token is a failure.
        /// </summary>
        private bool Authorize()
        {
            if (string.IsNullOrEmpty(_login) || string.IsNullOrEmpty(_password))
                return false;

            _prevToken = _curToken;

            lock (lockObj)
            {
                if (_prevToken != _curToken)
                    return true;

                // Blocks on the async request from inside the task started by AuthorizeAsync.
                // GetToken's own request never calls Authorize, so the call does not wait on
                // itself.
                _curToken = GetToken().Result;
                // On failure _curToken is left null or empty, so later requests go out without an
                // Authorization header.
                if (_curToken == null || _curToken == "")
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Requests a token by GET, with login and password escaped into the query string. It
        /// returns the result string only when the status lowercases to ok, and null otherwise.
        /// </summary>
        private async Task<string> GetToken()
        {
            if (string.IsNullOrEmpty(_login) || string.IsNullOrEmpty(_password))
                return null;

            var response = await SendGetRequest($"api/Authorization/token?login={Uri.EscapeDataString(_login)}&password={Uri.EscapeDataString(_password)}", false);
            var responseParser = StringResponseParser.Deserialize(response.Result);
            if (responseParser == null || responseParser.Status == null)
                return null;

            if (responseParser.Status.ToLower() == BasicResponseParser.STATUS_OK)
                return responseParser.Result;

            return null;
        }

        /// <summary>
        /// Outcome of a text request: a non-null Result means a 2xx body, a set ExceptionMessage
        /// means an exception or failed authorization, and both null means another non-success
        /// status.
        /// </summary>
        public struct HTTPResult<T>
        {
            public T Result;
            public string ExceptionMessage;
        }
    }
}
