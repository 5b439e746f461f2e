/*
 * Keeps the client's live message channel. It opens a WebSocketWrapper connection, registers each
 * subscribed service with the server, and routes incoming messages to the services whose
 * MessageMethod matches the envelope's method. While the socket is down, two timers take over: one
 * retries the connection every 30 seconds, and one fetches messages through
 * SyvatecService.ServicePolling every PollingTime seconds and feeds them to the same routing.
 * Subscriptions arrive as factories in SubscribeServices; each factory that runs is moved to a
 * private queue so ResetSubscription can replay it, and its result is stored in Services by Id.
 * Connect must be called first, because TryConnect and the open handler use the client, system and
 * user info it stores.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Syvatec.Forms.Models;
using Syvatec.Forms.Services.WebSocket.Interfaces;
using Syvatec.Forms.Services.WebSocket.Objects;
using Xamarin.Forms;

namespace Syvatec.Forms.Services.WebSocket.Services
{
    public class WebSocketService : IWebSocketService, IDisposable
    {
        private int _pollingTime;
        private WebSocketWrapper _client;
        private jsonUserinfo _userInfo;
        private jsonSysteminfo _systemInfo;
        private Timer _timer;
        private Timer _reconnect;
        private bool _polling;

        /// <summary>
        /// Value is in seconds; the timer interval becomes value times 1000, so 15 gives 15000 ms.
        /// Zero or less is rejected by System.Timers.Timer. The setter needs _timer, so it fails
        /// after Dispose.
        /// </summary>
        public int PollingTime
        {
            get => _pollingTime;
            set
            {
                _pollingTime = value;
                _timer.Interval = _pollingTime * 1000;
            }
        }

        /// <summary>
        /// Closes the link and moves every recorded subscription back to SubscribeServices, so the
        /// next open or poll runs them again (also those that returned null, e.g. before a setup
        /// was chosen).
        /// </summary>
        public async Task ResetSubscription()
        {
            await Close();
            // With nothing recorded, Services is left as it is. Otherwise Services is emptied and
            // refilled when the factories run again, and the recorded factories queue behind any
            // still waiting in SubscribeServices.
            if (subscribes.Count > 0)
            {
                Services.Clear();
                while (subscribes.Count > 0)
                {
                    SubscribeServices.Enqueue(subscribes.Dequeue());
                }
            }
        }

        public bool Polling
        {
            get => _polling;
            set
            {
                _polling = value;
            }
        }
        /// <summary>
        /// Keyed by the service's Id, so a later factory returning the same Id replaces the earlier
        /// entry.
        /// </summary>
        public Dictionary<string, WebSocketRegisterClass> Services { get; } = new Dictionary<string, WebSocketRegisterClass>();
        public Queue<Func<Task<WebSocketRegisterClass>>> SubscribeServices { get; } = new Queue<Func<Task<WebSocketRegisterClass>>>();
        /// <summary>
        /// Factories that have already run, in run order; only ResetSubscription reads them back.
        /// </summary>
        private readonly Queue<Func<Task<WebSocketRegisterClass>>> subscribes = new Queue<Func<Task<WebSocketRegisterClass>>>();

        public WebSocketService()
        {
            {
                // Both timers start disabled; TryConnect and _client_ChangeState turn them on when
                // the link is down.
                _timer = new Timer()
                {
                    Enabled = false,
                    AutoReset = true,
                    Interval = 15 * 1000
                };
                _timer.Elapsed += _timer_Elapsed;

                _reconnect = new Timer()
                {
                    Enabled = false,
                    AutoReset = true,
                    Interval = 30 * 1000
                };
                _reconnect.Elapsed += _reconnect_Elapsed;
            }
            // Re-applies the 15-second interval through the setter, which also keeps _pollingTime
            // in step with _timer.
            PollingTime = 15;
            Polling = false;
        }

        private async void _reconnect_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Each handler disables its timer first and re-enables it in finally, so an AutoReset
            // timer never starts a run while the previous one is still awaiting.
            _reconnect.Enabled = false;
            try
            {
                await TryConnect();
            }
            finally
            {
                // TryConnect has already set Polling to the inverse of its result. A successful
                // connect therefore leaves the retry timer off, and a failure keeps retrying every
                // 30 seconds.
                _reconnect.Enabled = Polling;
            }
        }

        private async void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _timer.Enabled = false;
            try
            {
                // Factories run here as well as on open, so subscriptions added while offline
                // still take effect during polling. A null factory is dropped, but a factory whose
                // result is null is still recorded.
                while(SubscribeServices.Count > 0)
                {
                    var subscribe = SubscribeServices.Dequeue();
                    if(subscribe != null)
                    {
                        subscribes.Enqueue(subscribe);
                        var srv = await subscribe();
                        if (srv != null)
                        {
                            this.Services[srv.Id] = srv;
                        }
                    }
                }
                var result = await SyvatecService.ServicePolling();
                if (result != null)
                {
                    foreach (var message in result)
                    {
                        // Parallel.ForEach blocks until every matching handler has returned. An
                        // exception from one handler arrives as an AggregateException in the catch
                        // below, and the rest of that batch is skipped.
                        Parallel.ForEach(Services.Values.Where(i => i.MessageMethod == message.envelope.method), (srv) => { srv.Engage.Invoke(message); });
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"WebSocketService._timer_Elapsed: Throw Exceptions {ex.Message}");
            }
            finally
            {
                // Re-enabled only while Polling is true, that is, while the socket is not
                // connected.
                _timer.Enabled = Polling;
            }
        }

        public async Task<bool> Connect(jsonUserinfo userInfo, jsonSysteminfo systemInfo)
        {
            _userInfo = userInfo;
            _systemInfo = systemInfo;
            bool result = false;
            // Without a websocket URL, no client is created, nothing is started, and false is
            // returned.
            if (!string.IsNullOrEmpty(systemInfo?.websocketurl))
            {
                // Handlers are attached here and detached only in Close.
                _client = WebSocketWrapper.Create();
                _client.ChangeState += _client_ChangeState;
                _client.Closed += _client_Closed;
                _client.Error += _client_Error;
                _client.MessageReceived += _client_MessageReceived;
                _client.Opened += _client_Opened;

                result = await TryConnect();
            }
            return result;
        }

        private async Task<bool> TryConnect()
        {
            bool result = false;
            try
            {
                // _client must exist at this point: Connect creates it and Close sets it to null.
                result = await _client.Connect(_systemInfo.websocketurl);
                return result;
            }
            catch (Exception e)
            {
                Console.WriteLine($"WebSocketService.TryConnect: Throw Exceptions {e.Message}");
                // The assignment matters because the finally block reads result.
                return result = false;
            }
            finally
            {
                // One assignment sets all three values. Success turns polling and retry off;
                // failure turns them on and broadcasts the red disconnected colour.
                Polling = _reconnect.Enabled = _timer.Enabled = !result;
                if (!result)
                {
                    Syvatec.InvokeOnMainThread(() => { MessagingCenter.Send(global::Syvatec.Forms.Services.SyvatecService.MessageHub, "WebSocketStatus", GetStatusColor(WebSocketConnectionState.Disconnected)); });
                }
            }
        }

        private void _client_MessageReceived(string arg1, WebSocketWrapper arg2)
        {
            try
            {
                var message = JsonConvert.DeserializeObject<jsonWsMessage>(arg1);
                // WSregister replies confirm a registration; every other method is handed to the
                // subscribed services.
                if (message.envelope.method == "WSregister")
                {
                    // MessageId was stored on the service when _client_Opened sent its
                    // registration, which is how this reply finds it.
                    var srv = Services.Values.Where(i => i.MessageId == message.envelope.messageid).FirstOrDefault();
                    // The as cast yields a value only when the JSON carried a WSregister property;
                    // otherwise the resulting exception is caught and logged.
                    if (srv != null) srv.Registered = (message as jsonWsRegister).WSregister.receivedbyserver;

                    // Green is broadcast only once every service in Services is registered. With
                    // no services, both counts are zero, so green is broadcast at once.
                    if (Services.Values.Count(i => i.Registered) == Services.Count)
                        Syvatec.InvokeOnMainThread(() => { MessagingCenter.Send(global::Syvatec.Forms.Services.SyvatecService.MessageHub, "WebSocketStatus", GetStatusColor(WebSocketConnectionState.Connected)); });
                }
                else
                    Parallel.ForEach(Services.Values.Where(i => i.MessageMethod == message.envelope.method), (srv) => { srv.Engage.Invoke(message); });
            }
            catch (Exception e)
            {
                Console.WriteLine($"WebSocketService._client_MessageReceived: Throw Exceptions {e.Message}");
            }
        }

        /// <summary>
        /// Created in the signalled state and used as a gate: WaitOne then Reset lets one open
        /// handler subscribe and register at a time, and Set in finally reopens the gate even after
        /// an exception. WaitOne blocks the calling thread.
        /// </summary>
        private System.Threading.ManualResetEvent lock_obj = new System.Threading.ManualResetEvent(true);

        private async void _client_Opened(WebSocketWrapper obj)
        {
            lock_obj.WaitOne();
            lock_obj.Reset();
            try
            {
                while (SubscribeServices.Count > 0)
                {
                    var subscribe = SubscribeServices.Dequeue();
                    if (subscribe != null)
                    {
                        subscribes.Enqueue(subscribe);
                        var srv = await subscribe();
                        if (srv != null)
                        {
                            this.Services[srv.Id] = srv;
                        }
                    }
                }

                // ToList takes a snapshot, so the awaits inside the loop never enumerate Services
                // while it may change.
                foreach (var srv in Services.Values.ToList())
                {
                    var msg = new jsonWsRegister(srv.Id, srv.Attributes, _userInfo.environmentname);
                    // Stored so _client_MessageReceived can match the server's WSregister reply to
                    // this service.
                    srv.MessageId = msg.envelope.messageid;
                    Syvatec.InvokeOnMainThread(() => { MessagingCenter.Send(global::Syvatec.Forms.Services.SyvatecService.MessageHub, "WebSocketStatus", GetStatusColor(WebSocketConnectionState.NotRegistered)); });
                    try
                    {
                        // A failed send is swallowed, including one caused by a null _client. That
                        // service then stays unregistered and the status stays orange.
                        await _client?.SendMessage(JsonConvert.SerializeObject(msg));
                    }
                    catch { }
                }
            }
            finally
            {
                lock_obj.Set();
            }
        }

        /// <summary>
        /// Left empty; reconnecting and polling are driven by _client_ChangeState.
        /// </summary>
        private void _client_Error(Exception obj)
        {
        }

        private void _client_Closed(WebSocketWrapper obj)
        {
        }

        public WebSocketConnectionState State => _client != null ? _client.State : WebSocketConnectionState.Disconnected;

        /// <summary>
        /// Broadcasts the colour of the new state arg2, and runs the retry and polling timers only
        /// while that state is Disconnected. Connecting or Reconnecting stop them.
        /// </summary>
        private bool _client_ChangeState(WebSocketConnectionState arg1, WebSocketConnectionState arg2)
        {
            Syvatec.InvokeOnMainThread(() => { MessagingCenter.Send((global::Syvatec.Forms.Services.SyvatecService.MessageHub as Object), "WebSocketStatus", GetStatusColor(arg2)); });
            _reconnect.Enabled = _timer.Enabled = arg2 == WebSocketConnectionState.Disconnected;
            Polling = _timer.Enabled;
            return true;
        }

        public async Task Close()
        {
            if (_client != null)
            {
                // If Disconnect reports a change to Disconnected, the still-attached handler
                // enables the timers; the next line turns them off again.
                await _client.Disconnect();
                _reconnect.Enabled = _timer.Enabled = false;
                Polling = _timer.Enabled;
                _client.ChangeState -= _client_ChangeState;
                _client.Closed -= _client_Closed;
                _client.Error -= _client_Error;
                _client.MessageReceived -= _client_MessageReceived;
                _client.Opened -= _client_Opened;
                _client.Dispose();
            }
            // With _client null, State reports Disconnected and a later Connect creates a new
            // wrapper.
            _client = null;
        }

        #region Disposeable pattern
        private bool disposed = false;

        /// <summary>
        /// disposed is set first, so a repeated call skips the work. Because this is async void,
        /// Dispose() returns at the first await in Close, and the timers are disposed and the
        /// fields nulled only after Close completes. The finalizer path only nulls the fields.
        /// </summary>
        protected virtual async void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
                if (disposing)
                {
                    if (_client != null)
                    {
                        await Close();
                    }
                    _timer?.Dispose();
                    _reconnect?.Dispose();
                }
                _client = null;
                _timer = null;
                _reconnect = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        ~WebSocketService()
        {
            Dispose(false);
        }
        #endregion


        public enum WebSocketConnectionState
        {
            Connecting,
            Connected,
            Reconnecting,
            Disconnected,
            NotRegistered
        }

        /// <summary>
        /// Connected is green, Disconnected is red, and Connecting, Reconnecting and NotRegistered
        /// are orange. Any value outside the enum falls through to green.
        /// </summary>
        public static Color GetStatusColor(WebSocketConnectionState status)
        {
            switch (status)
            {
                case WebSocketConnectionState.Connected: return Color.Green;
                case WebSocketConnectionState.Connecting: return Color.Orange;
                case WebSocketConnectionState.Disconnected: return Color.Red;
                case WebSocketConnectionState.Reconnecting: return Color.Orange;
                case WebSocketConnectionState.NotRegistered: return Color.Orange;
                default: return Color.Green;
            }
        }
    }
}
