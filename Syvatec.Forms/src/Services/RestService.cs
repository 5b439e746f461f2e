/*
 * Sends HTTP requests to a Syvatec server and passes each parsed reply to a success callback, or
 * each error to an error callback. Every request method builds a new HttpClient through Init. It
 * then posts a command to the v2.0 endpoint or calls the environment's REST api, and applies any
 * token sent back in an Authorization response header. After a 401 the request methods log in
 * again and resend the request, except that MakeRequest and MakeRequestWithStream make no re-login
 * for the login command. Static state ties concurrent calls together: a gate event holds back new
 * clients during a re-login, a queue lets one failing request at a time run the connection popup
 * and its resends, and a table keyed by callid records which request already had its quick resend
 * after a timeout. Calls made on the main thread are moved to a worker thread first, because these
 * waits block the thread they run on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

using Xamarin.Essentials;

using Syvatec.Forms.Models;
using Syvatec.Forms.Converters;
using Syvatec.Forms.Views;
using Syvatec.Forms.Resources;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Syvatec.Forms.Services
{
    public class RestService
    {
        /// <summary>
        /// One event for each failing request now in the retry flow, kept in arrival order and
        /// added only by outermost attempts. The head belongs to the request that is running the
        /// popup and its resends. Each later request blocks on its own event until the head's owner
        /// dequeues its own event and sets the next one.
        /// </summary>
        private static readonly ConcurrentQueue<ManualResetEvent> Queue = new ConcurrentQueue<ManualResetEvent>();
        /// <summary>
        /// Re-login gate shared by all instances. It starts signalled, so Init passes freely. A 401
        /// resets it, and the same code path sets it again after LoginAsync returns, whether the
        /// login succeeded or not.
        /// </summary>
        private static readonly ManualResetEvent _event = new ManualResetEvent(true);
        /// <summary>
        /// This is true in the flow of a re-login after a 401 (its login, the DefaultCalls it runs and the
        /// resent request), which passes the closed gate; every other call waits for the re-login in Init.
        /// </summary>
        private static readonly AsyncLocal<bool> _relogin = new AsyncLocal<bool>();
        /// <summary>
        /// Latest failure text from the retry flow. Every method's catch block writes it, and all
        /// instances share it.
        /// </summary>
        private static string _errorMessage;
        /// <summary>
        /// Last call number handed out. Interlocked.Increment keeps each number unique across
        /// threads, and the first call gets 1.
        /// </summary>
        private static long _callid = 0;
        private static readonly object lock_obj = new object();
        /// <summary>
        /// Used as a set of callids whose first timeout has already had its immediate resend. Only
        /// the keys matter, and a later success removes the key.
        /// </summary>
        private static readonly ConcurrentDictionary<long, byte> timedOutRequest = new ConcurrentDictionary<long, byte>();

        /// <summary>
        /// Base addresses that Init sets for this instance: _url for v2.0 commands and _restUrl for
        /// the REST api.
        /// </summary>
        private string _url;
        private string _restUrl;
        /// <summary>
        /// Last Authorization header value applied by UpdateToken, stored with its scheme prefix,
        /// so a repeated header is recognised and skipped.
        /// </summary>
        private string _token;
        /// <summary>
        /// Shared flag. A request sets it to true when it enters the retry flow, and the two
        /// MakeRestRequest methods set it to false whenever a response arrives. A queued request
        /// that finds it false resends without the popup.
        /// </summary>
        private static bool request_action;

        /// <summary>
        /// Builds a new HttpClient for one request and stores the command and REST base addresses
        /// in this instance, so Url and RestUrl hold values only after Init has run. A given
        /// timeout replaces connection.Timeout. The token is read after the re-login gate, so a
        /// client built after a re-login gets the new token.
        /// </summary>
        public HttpClient Init(
		  Connection connection,
		  TimeSpan? timeout = null)
        {
            var clientHttp = new HttpClient(new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                ServerCertificateCustomValidationCallback = (message, cert, chain, errors) =>
                {
                    // A server certificate is accepted only when the platform reported no SSL
                    // policy errors. A name mismatch or an untrusted chain therefore makes
                    // SendAsync throw, and the caller's catch block handles the failure.
                    return errors == SslPolicyErrors.None;
                }
            })
            { Timeout = timeout ?? connection.Timeout };

            _url = connection.IsSecure ? "https://" + connection.SyvatecHost + "/v2.0" : "http://" + connection.SyvatecHost + "/v2.0";

            _restUrl = connection.IsSecure ? "https://" + connection.SyvatecHost + "/" + connection.Environment + "/api/" : "http://" + connection.SyvatecHost + "/" + connection.Environment + "/api/";
            
			//if token not yet set don't load http request header.
			//wait for login to complete.
            // This waits while a re-login is in progress, so a new client is not built without the
            // token or with one that is about to be replaced. The re-login's own calls skip the wait.
            if (!_relogin.Value) _event.WaitOne();
            // A null or empty AuthToken sends no Authorization header, as happens once a 401 has
            // cleared the token.
            if (!string.IsNullOrEmpty(connection.AuthToken))
            {
                clientHttp.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue (
                   "Syvatec",
                   connection.AuthToken);
            } else
				clientHttp.DefaultRequestHeaders.Authorization = null;
            // Asks for gzip or deflate bodies; the handler's AutomaticDecompression expands them
            // before the content is read as a string.
            clientHttp.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("gzip"));
            clientHttp.DefaultRequestHeaders.AcceptEncoding.Add(new StringWithQualityHeaderValue("deflate"));

            return clientHttp;
        }

        /// <summary>
        /// Returns what the latest Init on this instance stored. Each request method calls Init
        /// before reading it, and all calls on one instance share the field.
        /// </summary>
        private string Url { get { return _url; } }

        private string RestUrl { get { return _restUrl; } }

        public static string UrlImage(string content)
        {
            if (content?.StartsWith("/") == true)
            {
                return GetContentUrl(SyvatecService.Connection, content);
            }
            return content;
        }

        public static string GetContentUrl(Connection connection, string content)
        {
            return (connection.IsSecure ? "https://" :
                "http://") + connection.SyvatecHost + content + "?Authorization=" + connection.AuthToken;
        }

        /// <summary>
        /// One popup shared by every request and every instance. The retry flow shows it, reads its
        /// Cancel flag to choose between resending and reporting the error, and hides and resets it
        /// when done.
        /// </summary>
        private static ConnectionInProgressPopup popup = new ConnectionInProgressPopup();

        /// <summary>
        /// Applies a token taken from an Authorization response header. A null token, or the same
        /// value as last time, is ignored, so a header repeated on each response does not rewrite
        /// the connection.
        /// </summary>
        private void UpdateToken(Connection connection, string token)
        {
            if (token != null && _token != token)
            {
                _token = token;
                // The header value carries the scheme and a space before the token. Substring(8)
                // drops the 8 characters of "Syvatec ", so "Syvatec abc" becomes "abc". Values
                // shorter than 8 characters throw here.
                connection.AuthToken = token.Substring(8);
                // Update is called only for the connection whose host matches the app-wide
                // SyvatecService.Connection; a connection to another host gets its new token
                // without Update being called.
                if (connection.SyvatecHost == SyvatecService.Connection.SyvatecHost)
                {
                    connection.Update();
                }
            }
        }

        /// <summary>
        /// Posts command to the v2.0 endpoint with an optional form or JSON body, parses a
        /// successful reply into T with the interface converter named after U, and passes the
        /// result to successAction. Failures go to errorAction, except for the ping command, whose
        /// exceptions are thrown to the caller. The method's own resends pass recall as true
        /// together with the original callid.
        /// </summary>
        public async Task MakeRequest<T, U>(
            Connection connection,
            string command,
            Dictionary<string, string> pairs,
            Func<T, Task> successAction,
            Action<Exception> errorAction,
            string payload = null,
            bool return_raw = false, 
            bool recall = false,
            long callid = 0) where T : class
        {
            // Init may block on the re-login gate, and a failing request may block on the queue. A
            // call made on the main thread is therefore rerun unchanged on a thread-pool thread
            // and awaited, which keeps those waits off the UI thread.
            if (MainThread.IsMainThread)
            {
                await Task.Run(() => MakeRequest<T, U>(connection,
                                                       command,
                                                       pairs,
                                                       successAction,
                                                       errorAction,
                                                       payload,
                                                       return_raw,
                                                       recall,
                                                       callid));
                return;
            }

            // The ping command gets a 5 second client timeout and rethrows its exceptions instead
            // of queueing or resending. The login command is left out of the 401 re-login and the
            // retry flow, so a failed login cannot start another login.
            var forever = command == "/execservice.vcmd?commands=ping";
            var is_loginrequest = (command == "/execlogin.vcmd");
            var is_offline = command.StartsWith("/execservice.vcmd?commands=OffLine_GetNextPackage")
                || command.StartsWith("/execservice.vcmd?commands=OffLine_UploadPackage")
                || command == "/execservice.vcmd?commands=OmniCommerce_ServicePolling";
                
            // Offline package sync and polling commands are dropped without a call, and without
            // calling errorAction, unless the app reports a Syvatec network connection. A recall
            // still goes through, because its first attempt already passed this check.
            if (is_offline && Syvatec.IsConnected != Syvatec.NetworkAccessEnum.Syvatec && !recall)
            {
                return;
            }

            // A first call takes the next number (1, 2, 3 and so on). Resends pass the number on,
            // so the timeout mark in timedOutRequest stays with one logical request across all its
            // recalls.
            if (callid == 0)
            {
                callid = Interlocked.Increment(ref _callid);
            }
            DateTime start = DateTime.Now;
            string response = string.Empty;

            var raise_exception = false;

            try
            {
                var clientHttp = Init(connection, forever ? new TimeSpan(0, 0, 5) : connection.Timeout);
                var jsonSerializerSettings = new JsonSerializer();
                jsonSerializerSettings.Converters.Add(
                    new JsonInterfaceConverter<IRestInterface>(typeof(U).Name));

                using (HttpRequestMessage request =
                    new HttpRequestMessage(HttpMethod.Post, Url + command))
                {
                    string mediatype = string.Empty;
                    // Form pairs are url-encoded into a UTF-8 string body; for example, the pair a
                    // = "1 2" gives "a=1+2".
                    if (pairs != null)
                    {
                        mediatype = "application/x-www-form-urlencoded";

                        request.Content = 
                            new StringContent(await new FormUrlEncodedContent(pairs).ReadAsStringAsync(), 
                                              System.Text.Encoding.UTF8, 
                                              mediatype);
                    }

                    // When both pairs and payload are given, the JSON payload replaces the form
                    // body and its media type.
                    if (payload != null)
                    {
                        mediatype = "application/json";

                        request.Content = new StringContent(payload, System.Text.Encoding.UTF8, mediatype);
                    }

                    // The Accept header repeats the body's media type, and a request without a
                    // body sends no Accept header.
                    if (!string.IsNullOrEmpty(mediatype))
                    {
                        request.Headers.Accept.Add(
                            new MediaTypeWithQualityHeaderValue(mediatype));
                    }
                    
                    // ResponseHeadersRead returns as soon as the headers arrive, so the status and
                    // Authorization header are checked before the body is read. A failed send
                    // throws to the outer catch.
                    using (var response_message = await clientHttp.SendAsync(request, 
                        HttpCompletionOption.ResponseHeadersRead))
                    {
                        if (response_message.IsSuccessStatusCode)
                        {
                            // A successful reply may carry a new token in its Authorization
                            // header; its first value is applied before the body is parsed.
                            if (response_message.Headers.TryGetValues("Authorization", 
                                                                      out var token))
                            {
                                UpdateToken(connection, token.FirstOrDefault());
                            }
                            
                            var obj = default(T);
                            
                            var content_type = response_message.Content.Headers.ContentType?.MediaType;
                            // A PDF reply ends the call here without reading the body and without
                            // calling successAction or errorAction.
                            if (content_type == "application/pdf")
                            {
                                var fname = response_message.Content.Headers.ContentDisposition.FileName.Trim('"');
                                return;
                            }

                            try
                            {
                                // A success removes any mark left by an earlier timeout of this
                                // callid, so recovered requests do not stay in the table.
                                if (timedOutRequest.ContainsKey(callid))
                                {
                                    timedOutRequest.TryRemove(callid, out byte ignore);
                                }

                                response = await response_message.Content.ReadAsStringAsync();
                                obj = JsonConvert.DeserializeObject<T>(response, 
                                    new JsonInterfaceConverter<IRestInterface>(typeof(U).Name));
                                
                                DateTime end = DateTime.Now;
                                TimeSpan duration = end.Subtract(start);
                                double milliseconds_duration = duration.TotalMilliseconds;
                                Console.WriteLine($"RestService.MakeRequest {command} completed in {milliseconds_duration:#,###}ms");

                                // With return_raw set, a jsonRootobject result also receives the
                                // reply's "data" member as JSON text; a reply without "data"
                                // leaves raw null.
                                if (return_raw && obj is jsonRootobject root_obj)
                                {
                                    root_obj.raw = JObject.Parse(response)["data"]?.ToString();
                                }

                                // Exceptions from reading, parsing or successAction all land in
                                // the catch below and are reported there. raise_exception records
                                // this, so that if errorAction itself throws, the outer catch
                                // passes that exception on without queueing or resending.
                                await successAction(obj);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"RestService.MakeRequest (2): Throw Exceptions {ex.Message}");
                                raise_exception = true;
                                // When T implements IDisposable, the result that was parsed or
                                // already passed to successAction is disposed.
                                errorAction?.Invoke(ex);
                                (obj as IDisposable)?.Dispose();
                            }
                        }
                        else
                        {
                            // A 401 on any command other than login clears the token and logs in
                            // again while the gate is closed. Any other failure code is reported
                            // as an Exception whose message is the status name, such as
                            // "NotFound".
                            if (!is_loginrequest && 
                                response_message.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                connection.AuthToken = null;
                                // While the gate is reset, any Init call outside this re-login
                                // blocks until the gate is set again. Both outcomes of the
                                // login below set it, so waiters are always released.
                                _event.Reset();
                                // The AsyncLocal value set here flows into LoginAsync and into the
                                // recall below, so their Init calls skip the gate. Once this async
                                // method returns, the caller's context does not see the change.
                                _relogin.Value = true;

                                // Login errors are shown as an alert on the main thread. The
                                // result of LoginAsync decides whether the request is resent or
                                // the 401 is reported.
                                if (await SyvatecService.LoginAsync(exception =>
                                {
                                    Syvatec.InvokeOnMainThread(async () =>
                                    {
                                        await Syvatec.DisplayAlert(exception.Message);
                                    });
                                }))
                                {
                                    _event.Set();
                                    // The gate opens before the resend, so requests that were
                                    // waiting in Init continue with the new token alongside this
                                    // recall, which keeps the same callid.
                                    await MakeRequest<T, U>(connection,
                                                 command,
                                                 pairs,
                                                 successAction,
                                                 errorAction,
                                                 payload,
                                                 return_raw,
                                                 recall: true,
                                                 callid: callid);
                                }
                                else
                                {
                                    _event.Set();
                                    // A failed login reports the original status, "Unauthorized",
                                    // to errorAction.
                                    errorAction?.Invoke(new Exception(response_message.StatusCode.ToString()));
                                }
                            }
                            else if (errorAction != null)
                            {
                                errorAction(new Exception(response_message.StatusCode.ToString()));
                            }
                        }
                    }
                }
            }
            catch (Exception timex)
            {
                // Reached when sending fails, for example on a connection error or a client
                // timeout. Also reached when errorAction or Dispose throws inside the inner catch.
                // The log shows the inner exception's message when there is one.
                Console.WriteLine($"RestService.MakeRequest (3): Throw Exceptions {(timex.InnerException ?? timex).Message}");

                // The ping command reports failure by throwing to its caller, with no popup, queue
                // or resend.
                if (forever)
                {
                    throw timex;
                }

                // Only an exception whose message is exactly "Connection timed out" counts as a
                // timeout, and that case gets one immediate resend without the popup.
                var retry = timex.Message == "Connection timed out";
                var alert = false;

                // msg is the exception message when no body was read or the body starts with "{",
                // and the body text otherwise.
                var msg = string.IsNullOrEmpty(response) || response.StartsWith("{") ?
                    timex?.Message : response;

                // Login failures, and exceptions already reported by the inner catch, skip the
                // popup and the queue and go straight to errorAction.
                if (!is_loginrequest && !raise_exception)
                {
                    request_action = true;
                    // The stored text is the failure message, a blank line, then the localized
                    // UnableToConnect text.
                    _errorMessage = msg + "\r\n\r\n" + AppResources.UnableToConnect;

                    // Only the outermost attempt joins the queue. Its recalls run nested inside it
                    // while it still holds the head place, so a request and all its resends finish
                    // before the next queued request starts.
                    if (!recall)
                    {
                        ManualResetEvent queued_event = new ManualResetEvent(false);
                        bool first = false;
                        // The lock makes the empty check and the enqueue one step, so two failing
                        // requests cannot both see an empty queue and both run as first.
                        lock (lock_obj)
                        {
                            if (Queue.IsEmpty)
                            {
                                first = true;
                            }
                            Queue.Enqueue(queued_event);
                        }

                        // Requests that are not first have joined the queue inside the lock, so the
                        // request ahead of them always finds their event when it finishes; they block
                        // this worker thread until then. This thread is never the main
                        // thread, because calls made on the main thread are moved to Task.Run at
                        // the top of the method.
                        if (!first)
                        {
                            queued_event.WaitOne();
                        }
                    }

                    // The flag was set just above, so it is false here only if another call
                    // cleared it while this one waited in the queue. In that case the request is
                    // resent at once without the popup.
                    if (request_action)
                    {
                        // The first timeout of a callid is marked and resent at once. Example:
                        // callid 7 times out, is added to timedOutRequest and resent. If the
                        // resend also times out, the mark is found, alert stays false, and the
                        // popup path below decides.
                        if (retry && !timedOutRequest.ContainsKey(callid))
                        {
                            alert = true;
                            timedOutRequest.TryAdd(callid, 1);
                        }

                        // Every failure other than a first timeout goes through the popup. If
                        // Cancel is already set, the error is reported. Otherwise the popup is
                        // shown, the code waits one second, and the request is resent unless
                        // Cancel was set meanwhile. Repeated failures are therefore resent at
                        // least a second apart until Cancel is set.
                        if (!retry || !alert)
                        {
                            if (popup.Cancel)
                            {
                                alert = false;
                            }
                            else
                            {
                                if (!popup.IsOpen)
                                {
                                    await popup.Show();
                                }

                                await Task.Delay(1000);
                                if (popup.Cancel)
                                {
                                    alert = false;
                                }
                                else
                                {
                                    alert = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        alert = true;
                    }

					try
					{
                        // When alert is false the error is reported, using the inner exception
                        // when there is one. When alert is true the request is resent with recall
                        // set, so the resend skips the queue and its own finally leaves the queue
                        // alone.
                        if (!alert)
                        {
                            errorAction?.Invoke(timex.InnerException ?? timex);
                        }
                        else
                        {
                           await MakeRequest<T, U>(connection,
                                                    command,
                                                    pairs,
                                                    successAction,
                                                    errorAction,
                                                    payload,
                                                    return_raw,
                                                    recall: true, 
                                                    callid: callid);
                        }
                    }
                    finally
                    {
                        // The outermost attempt removes the head event, which is its own because
                        // only the head proceeds. It disposes that event and sets the next one,
                        // which is now at the head.
                        if (!recall)
                        {
                            Queue.TryDequeue(out var queued_event);
                            queued_event.Dispose();
                            if (!Queue.IsEmpty)
                            {
                                Queue.TryPeek(out var evt);
                                evt.Set();
                            }
                        }

                        // This runs at every level of recall, so a nested resend that returns
                        // hides and resets the popup before the outer attempts finish.
                        if (popup.IsOpen)
                        {
                            await popup.Hide();
                        }
                        popup.Reset();
                    }
                }
                else
                {
                    // Exceptions from the login command, or thrown by errorAction inside the inner
                    // catch, go straight to errorAction without queueing.
                    errorAction?.Invoke(timex.InnerException ?? timex);
                }
            }
        }

        /// <summary>
        /// Same flow as MakeRequest, but the body may be a raw stream sent as octet-stream. The
        /// ping command here also gets no short timeout. A recall resends the same buffered body.
        /// </summary>
        public async Task MakeRequestWithStream<T, U>(
            Connection connection,
            string command,
            Dictionary<string, string> pairs,
            Func<T, Task> successAction,
            Action<Exception> errorAction,
            Stream stream = null,
            bool return_raw = false, 
            bool recall = false,
            long callid = 0) where T : class
        {
            // As in MakeRequest, the gate and queue waits are kept off the main thread by
            // rerunning the call on a thread-pool thread.
            if (MainThread.IsMainThread)
            {
                await Task.Run(() => MakeRequestWithStream<T, U>(connection,
                                                                 command,
                                                                 pairs,
                                                                 successAction,
                                                                 errorAction,
                                                                 stream,
                                                                 return_raw,
                                                                 recall,
                                                                 callid));
                return;
            }

            if (callid == 0)
            {
                callid = Interlocked.Increment(ref _callid);
            }
            DateTime start = DateTime.Now;
            string response = string.Empty;

            var raise_exception = false;

            try
            {
                // No timeout argument is passed, so connection.Timeout applies to every command
                // here. Offline commands are also sent whatever the network state.
                var clientHttp = Init(connection);
                var jsonSerializerSettings = new JsonSerializer();
                jsonSerializerSettings.Converters.Add(
                    new JsonInterfaceConverter<IRestInterface>(typeof(U).Name));

                using (HttpRequestMessage request =
                    new HttpRequestMessage(HttpMethod.Post, Url + command))
                {
                    string mediatype = string.Empty;
                    if (pairs != null)
                    {
                        mediatype = "application/x-www-form-urlencoded";

                        request.Content =
                            new StringContent(await new FormUrlEncodedContent(pairs).ReadAsStringAsync(),
                                              System.Text.Encoding.UTF8,
                                              mediatype);
                    }

                    if (stream != null)
                    {
                        mediatype = "application/octet-stream";

                        // A stream body replaces any form body set above. It is buffered once, so a
                        // recall resends the whole body although the request disposes its content.
                        if (!(stream is MemoryStream)) { var buffer = new MemoryStream(); await stream.CopyToAsync(buffer); stream = buffer; }
                        // ToArray copies the whole buffer whatever its Position, so a MemoryStream
                        // passed in is always sent from its start. Any other stream is copied from
                        // its current position.
                        request.Content = new ByteArrayContent(((MemoryStream)stream).ToArray());
                    }

                    if (!string.IsNullOrEmpty(mediatype))
                    {
                        request.Headers.Accept.Add(
                            new MediaTypeWithQualityHeaderValue(mediatype));
                    }

                    using (var response_message = await clientHttp.SendAsync(request,
                        HttpCompletionOption.ResponseHeadersRead))
                    {
                        if (response_message.IsSuccessStatusCode)
                        {
                            if (response_message.Headers.TryGetValues("Authorization",
                                                                      out var token))
                            {
                                UpdateToken(connection, token.FirstOrDefault());
                            }

                            var obj = default(T);
                            
                            var content_type = response_message.Content.Headers.ContentType?.MediaType;
                            // As in MakeRequest, a PDF reply returns without calling either
                            // callback.
                            if (content_type == "application/pdf")
                            {
                                var fname = response_message.Content.Headers.ContentDisposition.FileName.Trim('"');
                                return;
                            }

                            try
                            {
                                if (timedOutRequest.ContainsKey(callid))
                                {
                                    timedOutRequest.TryRemove(callid, out byte ignore);
                                }

                                response = await response_message.Content.ReadAsStringAsync();
                                obj = JsonConvert.DeserializeObject<T>(response,
                                    new JsonInterfaceConverter<IRestInterface>(typeof(U).Name));

                                DateTime end = DateTime.Now;
                                TimeSpan duration = end.Subtract(start);
                                double milliseconds_duration = duration.TotalMilliseconds;
                                Console.WriteLine($"RestService.MakeRequest {command} completed in {milliseconds_duration:#,###}ms");

                                if (return_raw && obj is jsonRootobject root_obj)
                                {
                                    root_obj.raw = JObject.Parse(response)["data"]?.ToString();
                                }

                                await successAction(obj);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"RestService.MakeRequest (2): Throw Exceptions {ex.Message}");
                                raise_exception = true;
                                errorAction?.Invoke(ex);
                                (obj as IDisposable)?.Dispose();
                            }
                        }
                        else
                        {
                            // Same re-login as in MakeRequest. The recall passes the same stream
                            // variable, so the buffered body is sent again.
                            if (command != "/execlogin.vcmd" &&
                                response_message.StatusCode == HttpStatusCode.Unauthorized)
                            {
                                connection.AuthToken = null;
                                _event.Reset();
                                _relogin.Value = true;

                                if (await SyvatecService.LoginAsync(exception =>
                                {
                                    Syvatec.InvokeOnMainThread(async () =>
                                    {
                                        await Syvatec.DisplayAlert(exception.Message);
                                    });
                                }))
                                {
                                    _event.Set();
                                    await MakeRequestWithStream<T, U>(connection,
                                        command,
                                        pairs,
                                        successAction,
                                        errorAction,
                                        stream,
                                        return_raw,
                                        recall: true,
                                        callid: callid);
                                }
                                else
                                {
                                    _event.Set();
                                    errorAction?.Invoke(new Exception(response_message.StatusCode.ToString()));
                                }
                            }
                            else if (errorAction != null)
                            {
                                errorAction(new Exception(response_message.StatusCode.ToString()));
                            }
                        }
                    }
                }
            }
            catch (Exception timex)
            {
                // Unlike MakeRequest, the log and errorAction here use the outer exception itself,
                // not its inner exception.
                Console.WriteLine($"RestService.MakeRequest (3): Throw Exceptions {timex.Message}");

                if (command == "/execservice.vcmd?commands=ping")
                {
                    throw timex;
                }

                var retry = timex.Message == "Connection timed out";
                var alert = false;

                var msg = string.IsNullOrEmpty(response) || response.StartsWith("{") ?
                    timex?.Message : response;

                // Login failures and errors already reported by the inner catch skip the queue;
                // the rest follow the same queue, timeout and popup steps as MakeRequest.
                if (command != "/execlogin.vcmd" && !raise_exception)
                {
                    request_action = true;
                    _errorMessage = msg + "\r\n\r\n" + AppResources.UnableToConnect;

					if (!recall)
					{
                        ManualResetEvent queued_event = new ManualResetEvent(false);
                        bool first = false;
                        lock (lock_obj)
                        {                            
                            if (Queue.IsEmpty)
                            {
                                first = true;
                            }
                            Queue.Enqueue(queued_event);
                        }

                        if (!first)
                        {
                            queued_event.WaitOne();
                        }
                    }

					if (request_action)
                    {
						if (retry && !timedOutRequest.ContainsKey(callid))
						{
							alert = true;
							timedOutRequest.TryAdd(callid, 1);
						}
							
                        if (!retry || !alert)
                        {
                            if (popup.Cancel)
                            {
                                alert = false;
                            }
                            else
                            {
                                if (!popup.IsOpen)
                                {
                                    await popup.Show();
                                }

                                await Task.Delay(1000);
                                if (popup.Cancel)
                                {
                                    alert = false;
                                }
                                else
                                {
                                    alert = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        alert = true;
                    }

                    try
                    {
                        if (!alert)
                        {
                            errorAction?.Invoke(timex);
                        }
                        else
                        {
                            await MakeRequestWithStream<T, U>(connection,
                                                     command,
                                                     pairs,
                                                     successAction,
                                                     errorAction,
                                                     stream,
                                                     return_raw,
                                                     recall: true,
                                                     callid: callid);
                        }
                    }
                    finally
                    {
						// The outermost attempt frees its head event and wakes the next queued
						// request. Popup clean-up runs at every recall level, as in MakeRequest.
						if (!recall)
						{
	                        Queue.TryDequeue(out var queued_event);
	                        queued_event.Dispose();
	                        if (!Queue.IsEmpty)
	                        {
	                            Queue.TryPeek(out var evt);
	                            evt.Set();
	                        }
						}

						if (popup.IsOpen)
						{
							await popup.Hide();
						}
						popup.Reset();
                    }
                }
                else
                {
                    // Login failures, and exceptions thrown by errorAction inside the inner catch,
                    // are passed on unchanged.
                    errorAction?.Invoke(timex);
                }
            }
        }

        /// <summary>
        /// Calls the environment's REST data api for class_name with the given verb, an optional
        /// id, filter, page size and sort, and passes the reply to successAction as a
        /// DynamicObject. Unlike MakeRequest, a 401 triggers the re-login for every address. Every
        /// failed send, with no special case for ping or login, goes through the queue and the
        /// popup.
        /// </summary>
        public async Task MakeRestRequest(
            Connection connection,
            HttpMethod verb,
            string class_name,
            string id,
            string filter,
            string order,
            Func<DynamicObject, Task> successAction,
            Action<Exception> errorAction,
            int top = -1, 
            string payload = null,
            bool recall = false, 
            long callid = 0)
        {
            if (MainThread.IsMainThread)
            {
                await Task.Run(() => MakeRestRequest(connection,
                                                     verb,
                                                     class_name,
                                                     id,
                                                     filter,
                                                     order,
                                                     successAction,
                                                     errorAction,
                                                     top,
                                                     payload,
                                                     recall,
                                                     callid));
                return;
            }

            if (callid == 0)
            {
                callid = Interlocked.Increment(ref _callid);
            }
            DateTime start = DateTime.Now;
            string response = string.Empty;
            var raise_exception = false;

            try
            {
                var clientHttp = Init(connection);
                var jsonSerializerSettings = new JsonSerializer();
                jsonSerializerSettings.Converters.Add(
                    new JsonInterfaceConverter<IRestInterface>(typeof(DynamicObject).Name));

                System.Text.StringBuilder url = new System.Text.StringBuilder();
                // Example: class_name "Customer", id "42" and filter "Name eq 5" give RestUrl +
                // "data/Customer/42?showids=true&filter=Name+eq+5&echo=true".
                // HttpUtility.UrlEncode turns spaces into '+'.
                url.Append(RestUrl).Append("data/").Append(class_name);

                if (!string.IsNullOrEmpty(id))
                {
                    url.Append('/').Append(id);
                }

                if (!string.IsNullOrEmpty(filter))
                {
                    url.Append("?showids=true&filter=").Append(HttpUtility.UrlEncode(filter)).Append("&echo=true");
                }
                else
                {
                    url.Append("?showids=true&echo=true");
                }
                // The sort is sent only together with a page size. With top at its default of -1,
                // both pagesize and order are left out; top 20 with order "Name" adds
                // "&pagesize=20&sort=Name".
                if (top != -1)
                {
                    url.Append(string.Format("&pagesize={0}&sort={1}", top, order));
                }

                using (HttpRequestMessage request =
                    new HttpRequestMessage(verb, url.ToString()))
                {
                    string mediatype = string.Empty;
                    if (payload != null)
                    {
                        mediatype = "application/json";

                        request.Content = new StringContent(payload, System.Text.Encoding.UTF8,mediatype);
                    }

                    if (!string.IsNullOrEmpty(mediatype))
                    {
                        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(mediatype));
                    }

                    using (var response_message = 
						await clientHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                    {
                        // Cleared as soon as any response arrives, success or not. A queued
                        // request that finds it cleared resends without showing the popup.
                        request_action = false;
                        if (response_message.IsSuccessStatusCode)
                        {
                            DynamicObject obj = null;
                            
                            if (response_message.Headers.TryGetValues("Authorization", out var token))
                            {
                                UpdateToken(connection, token.FirstOrDefault());
                            }
                            
                            var extra_records = false;
                            // Only the presence of this header matters; its value is not read.
                            if (response_message.Headers.TryGetValues ("syvatec-extrarecordexists", out var headers)) 
                            {
                                extra_records = true;
                            }	
                            
                            try
                            {
								if(timedOutRequest.ContainsKey(callid))
								{
									timedOutRequest.TryRemove(callid, out byte ignore);
								}

                                response = await response_message.Content.ReadAsStringAsync();

								DateTime end = DateTime.Now;
								TimeSpan duration = end.Subtract(start);
								double milliseconds_duration = duration.TotalMilliseconds;
								
								Console.WriteLine($"RestService.MakeRestRequest {class_name} comleted in {milliseconds_duration:#,###}ms");
                                // A reply that is a JSON array is wrapped in a new DynamicObject
                                // under "array". Example: "[{...},{...}]" gives an object whose
                                // "array" entry holds two DynamicObjects.
                                if (response.StartsWith("["))
                                {
                                    obj = new DynamicObject();
                                    obj.Add("array", JsonConvert.DeserializeObject<DynamicObject[]>(response, new JsonInterfaceConverter<IRestInterface>(typeof(DynamicObject[]).Name)));
                                }
                                else
                                {
                                    obj = JsonConvert.DeserializeObject<DynamicObject>(response, new JsonInterfaceConverter<IRestInterface>(typeof(DynamicObject).Name));
                                }
                                // The extra-records flag is added to the result, whether it was
                                // wrapped or parsed directly.
                                if (extra_records)
                                    obj.Add("extrarecords", true);

                                await successAction(obj);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"RestService.MakeRestRequest (2): Throw Exceptions {ex.Message}");
                                raise_exception = true;
                                errorAction?.Invoke(ex);
                                // obj is still null if parsing failed, so only a result that was
                                // built is disposed.
                                obj?.Dispose();
                            }
                        }
                        else
                        {
                            // Any 401 clears the token and logs in again, with no exception for a
                            // login command. The resend keeps the same callid and the same paging
                            // arguments.
                            if (response_message.StatusCode ==
                                HttpStatusCode.Unauthorized)
                            {
                                connection.AuthToken = null;
                                _event.Reset();
                                _relogin.Value = true;

                                if (await SyvatecService.LoginAsync(exception =>
                                {
                                    Syvatec.InvokeOnMainThread(async () =>
                                    {
                                        await Syvatec.DisplayAlert(exception.Message);
                                    });
                                }))
                                {
                                    _event.Set();
                                    await MakeRestRequest(connection,
                                        verb,
                                        class_name,
                                        id,
                                        filter,
                                        order,
                                        successAction,
                                        errorAction,
                                        top,
                                        payload,
                                        recall: true, callid: callid);
                                }
                                else
                                {
                                    _event.Set();
                                    errorAction?.Invoke(new Exception(response_message.StatusCode.ToString()));
                                }
                            }
                            else if (errorAction != null)
                            {
                                errorAction(new Exception(response_message.StatusCode.ToString()));
                            }
                        }
                    }
                }
            }
            catch (Exception timex)
            {
                Console.WriteLine($"RestService.MakeRestRequest (3): Throw Exceptions {timex.Message}");

                var retry = timex.Message == "Connection timed out";
                var alert = false;

                var msg = string.IsNullOrEmpty(response) || response.StartsWith("{") ?
                    timex?.Message : response;

                // Only exceptions already reported by the inner catch skip the queue; every failed
                // send is queued and may show the popup.
                if (!raise_exception)
                {
                    request_action = true;
                    _errorMessage = msg + "\r\n\r\n" + AppResources.UnableToConnect;

                    if (!recall)
                    {
                        ManualResetEvent queued_event = new ManualResetEvent(false);
                        bool first = false;
                        lock (lock_obj)
                        {
                            if (Queue.IsEmpty)
                            {
                                first = true;
                            }
                            Queue.Enqueue(queued_event);
                        }

                        if (!first)
                        {
                            queued_event.WaitOne();
                        }
                    }

                    // Same decision as in MakeRequest: a first "Connection timed out" is resent at
                    // once, and other failures go through the popup unless the shared flag was
                    // cleared while this request waited.
                    if (request_action)
                    {
                        if (retry && 
                            !timedOutRequest.ContainsKey(callid))
						{
							alert = true;
							timedOutRequest.TryAdd(callid, 1);
						}

						if (!retry || !alert)
						{
							if (popup.Cancel)
							{
								alert = false;
							}
							else
							{
								if (!popup.IsOpen)
                                {
                                    await popup.Show();
                                }

                                await Task.Delay(1000);
                                if (popup.Cancel)
                                {
                                    alert = false;
                                }
                                else
                                {
                                    alert = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        alert = true;
                    }
                        
                    try
                    {
                        if (!alert)
                        {
                            errorAction?.Invoke(timex);
                        }
                        else
                        {
                            await MakeRestRequest(connection,
                                verb,
                                class_name,
                                id,
                                filter,
                                order,
                                successAction,
                                errorAction,
                                top,
                                payload,
                                recall: true, callid: callid);
                        }
                    }
                    finally
                    {
                        // The outer attempt frees its head event and wakes the next queued
                        // request; the popup clean-up below runs at every recall level.
                        if (!recall)
                        {
                            Queue.TryDequeue(out var queued_event);
                            queued_event.Dispose();
                            if (!Queue.IsEmpty)
                            {
                                Queue.TryPeek(out var evt);
                                evt.Set();
                            }
                        }

						if (popup.IsOpen)
						{
							await popup.Hide();
						}
						popup.Reset();
                    }
                }
                else
                {
                    // Exceptions thrown by errorAction inside the inner catch reach here and are
                    // passed on unchanged.
                    errorAction?.Invoke(timex);
                }
            }
        }

        /// <summary>
        /// Calls the REST api at RestUrl plus class_name, without the "data/" segment, and
        /// deserializes the reply into T with default Json.NET settings and no interface converter.
        /// A non-empty parameters string replaces the generated query. Failures follow the same
        /// 401, queue and popup steps as the non-generic overload.
        /// </summary>
        public async Task MakeRestRequest<T>(
            Connection connection,
            HttpMethod verb,
            string class_name,
            string id,
            string filter,
            Func<T, Task> successAction,
            Action<Exception> errorAction,
            string payload = null,
            string parameters = null,
            bool recall = false, 
            long callid = 0)
        {
            if (MainThread.IsMainThread)
            {
                await Task.Run(() => MakeRestRequest<T>(connection,
                                                        verb,
                                                        class_name,
                                                        id,
                                                        filter,
                                                        successAction,
                                                        errorAction,
                                                        payload,
                                                        parameters,
                                                        recall,
                                                        callid));
                return;
            }

            if (callid == 0)
            {
                callid = Interlocked.Increment(ref _callid);
            }
            DateTime start = DateTime.Now;
            string response = string.Empty;
            var raise_exception = false;

            try
            {
                var clientHttp = Init(connection);
                var jsonSerializerSettings = new JsonSerializer();
                jsonSerializerSettings.Converters.Add(
                    new JsonInterfaceConverter<IRestInterface>(typeof(DynamicObject).Name));

                System.Text.StringBuilder url = new System.Text.StringBuilder();
                url.Append(RestUrl).Append(class_name);

                if (!string.IsNullOrEmpty(id))
                {
                    url.Append('/').Append(id);
                }

                // Example: class_name "report", id "5" and parameters "from=1&to=9" give RestUrl +
                // "report/5?from=1&to=9". The filter is ignored whenever parameters is given, and
                // parameters is appended as it stands, without encoding.
                if (string.IsNullOrEmpty(parameters))
                {
                    if (!string.IsNullOrEmpty(filter))
                    {
                        url.Append("?showids=true&filter=")
                            .Append(HttpUtility.UrlEncode(filter))
                            .Append("&echo=true");
                    }
                    else
                    {
                        url.Append("?showids=true&echo=true");
                    }
                }
                else
                {
                    url.Append("?").Append(parameters);
                }


                using (HttpRequestMessage request =
                    new HttpRequestMessage(verb, url.ToString()))
                {
                    string mediatype = string.Empty;
                    if (payload != null)
                    {
                        mediatype = "application/json";

                        request.Content = new StringContent(payload,
                                                            System.Text.Encoding.UTF8, 
                                                            mediatype);
                    }

                    if (!string.IsNullOrEmpty(mediatype))
                    {
                        request.Headers.Accept.Add(
                            new MediaTypeWithQualityHeaderValue(mediatype));
                    }

                    using (var response_message = await clientHttp.SendAsync(request,
                        HttpCompletionOption.ResponseHeadersRead))
                    {
                        // Cleared on any response, as in the non-generic overload, which lets
                        // queued requests resend without the popup.
                        request_action = false;
                        if (response_message.IsSuccessStatusCode)
                        {
                            T obj = default;

                            if (response_message.Headers.TryGetValues("Authorization", out var token))
                            {
                                UpdateToken(connection, token.FirstOrDefault());
                            }
                            
                            try
                            {
								if(timedOutRequest.ContainsKey(callid))
								{
									timedOutRequest.TryRemove(callid, out byte ignore);
								}

                                response = await response_message.Content.ReadAsStringAsync();

								DateTime end = DateTime.Now;
								TimeSpan duration = end.Subtract(start);
								double milliseconds_duration = duration.TotalMilliseconds;
								
								Console.WriteLine($"RestService.MakeRestRequest {class_name} comleted in {milliseconds_duration:#,###}ms");
                                
                                // Only Json.NET defaults apply here. An array reply is not wrapped
                                // and no extra-records flag is added, so T must match the reply's
                                // shape.
                                obj = JsonConvert.DeserializeObject<T>(response);

                                await successAction(obj);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"RestService.MakeRestRequest (2): Throw Exceptions {ex.Message}");
                                raise_exception = true;
                                // The error is only reported here; the result is not disposed.
                                errorAction?.Invoke(ex);
                            }
                        }
                        else
                        {
                            if (response_message.StatusCode ==
                                HttpStatusCode.Unauthorized)
                            {
                                connection.AuthToken = null;
                                _event.Reset();
                                _relogin.Value = true;

                                if (await SyvatecService.LoginAsync(exception =>
                                {
                                    Syvatec.InvokeOnMainThread(async () =>
                                    {
                                        await Syvatec.DisplayAlert(exception.Message);
                                    });
                                }))
                                {
                                    _event.Set();
                                    await MakeRestRequest(connection,
                                        verb,
                                        class_name,
                                        id,
                                        filter,
                                        successAction,
                                        errorAction,
                                        payload,
                                        parameters,
                                        recall: true, callid: callid);
                                }
                                else
                                {
                                    _event.Set();
                                    errorAction?.Invoke(new Exception(response_message.StatusCode.ToString()));
                                }
                            }
                            else if (errorAction != null)
                            {
                                errorAction(new Exception(response_message.StatusCode.ToString()));
                            }
                        }
                    }
                }
            }
            catch (Exception timex)
            {
                Console.WriteLine($"RestService.MakeRestRequest (3): Throw Exceptions {timex.Message}");

                var retry = timex.Message == "Connection timed out";
                var alert = false;

                var msg = string.IsNullOrEmpty(response) || response.StartsWith("{") ?
                    timex?.Message : response;

                // Only exceptions already reported by the inner catch skip the queue and the
                // popup.
                if (!raise_exception)
                {
                    request_action = true;
                    _errorMessage = msg + "\r\n\r\n" + AppResources.UnableToConnect;

					if (!recall)
					{
                        ManualResetEvent queued_event = new ManualResetEvent(false);
                        bool first = false;
                        lock (lock_obj)
                        {
                            if (Queue.IsEmpty)
                            {
                                first = true;
                            }
                            Queue.Enqueue(queued_event);
                        }

                        if (!first)
                        {
                            queued_event.WaitOne();
                        }
                    }

					// Same timeout and popup decision as in the other three methods; only the
					// first timeout of a callid skips the popup.
					if (request_action)
					{
						if (retry && !timedOutRequest.ContainsKey(callid))
						{
							alert = true;
							timedOutRequest.TryAdd(callid, 1);
						}

						if (!retry || !alert)
						{
							if (popup.Cancel)
							{
								alert = false;
							}
							else
							{
								if (!popup.IsOpen)
								{
									await popup.Show();
                                }

                                await Task.Delay(1000);
                                if (popup.Cancel)
                                {
                                    alert = false;
                                }
                                else
                                {
                                    alert = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        alert = true;
                    }

					try
					{
                        if (!alert)
                        {
                            errorAction?.Invoke(timex);
                        }
                        else
                        {
                           await MakeRestRequest(connection,
                                verb,
                                class_name,
                                id,
                                filter,
                                successAction,
                                errorAction,
                                payload,
                                parameters,
                                recall: true, callid: callid);
                        }
                    }
                    finally
                    {
                        // Unlike the other three methods, the popup is hidden and reset only by
                        // the outermost attempt, inside this block. Nested resends therefore leave
                        // it open until the whole request finishes.
                        if (!recall)
                        {
                            Queue.TryDequeue(out var queued_event);
                            queued_event.Dispose();
                            if (!Queue.IsEmpty)
                            {
                                Queue.TryPeek(out var evt);
                                evt.Set();
                            }

							if (popup.IsOpen)
							{
								await popup.Hide();
							}
							popup.Reset();
                        }
                    }
                }
                else
                {
                    // Exceptions thrown by errorAction inside the inner catch are passed on
                    // without queueing or resending.
                    errorAction?.Invoke(timex);
                }
            }
        }
    }
}
