/*
 * Wraps one ClientWebSocket connection at a time and turns it into events. Connect makes a new
 * socket and cancellation source, then starts a background Receive loop tied to that socket and
 * token. Receive joins frames into one UTF-8 string per text message and raises MessageReceived.
 * When the loop of the current socket ends, it sets Disconnected and raises Closed. SendMessage
 * lets only one send run at a time. Disconnect clears the socket field first, so the loop ending
 * behind it raises no Closed and only the state moves.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ConnectionState = Syvatec.Forms.Services.WebSocket.Services.WebSocketService.WebSocketConnectionState;

namespace Syvatec.Forms.Services.WebSocket
{
    /// <summary>
    /// A text WebSocket client (System.Net.WebSockets) that reports its state changes, opening,
    /// closing, errors and each received text message through events. Messages are sent one at a
    /// time.
    /// </summary>
    public class WebSocketWrapper : IDisposable
    {
        /// <summary>
        /// Replaced on every Connect and set to null by Disconnect and Dispose.
        /// </summary>
        private ClientWebSocket _socket;
        /// <summary>
        /// Cancels the receive loop and any send in progress on the current connection, and is the
        /// parent of the connect timeout.
        /// </summary>
        private CancellationTokenSource _cancel;
        /// <summary>
        /// One slot, so only one SendAsync is in flight at a time, since ClientWebSocket allows
        /// only one outstanding send.
        /// </summary>
        private readonly SemaphoreSlim _send = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Raised by SetState with the old state and then the new one.
        /// </summary>
        public event Func<ConnectionState, ConnectionState, bool> ChangeState;
        public event Action<WebSocketWrapper> Closed;
        public event Action<Exception> Error;
        public event Action<string, WebSocketWrapper> MessageReceived;
        public event Action<WebSocketWrapper> Opened;

        public ConnectionState State { get; private set; } = ConnectionState.Disconnected;

        public static WebSocketWrapper Create()
        {
            return new WebSocketWrapper();
        }

        /// <summary>
        /// A call with the state already held is dropped, so each transition is reported once; for
        /// example, Disconnect after Receive already set Disconnected raises nothing.
        /// </summary>
        private void SetState(ConnectionState state)
        {
            if (State == state) return;
            var old = State;
            State = state;
            ChangeState?.Invoke(old, state);
        }

        /// <summary>
        /// Opens the socket and starts receiving; false when the server cannot be reached.
        /// </summary>
        public async Task<bool> Connect(string url)
        {
            SetState(ConnectionState.Connecting);
            // A ClientWebSocket can be connected only once, so each attempt disposes the previous
            // socket and uses a fresh one.
            _socket?.Dispose();
            _socket = new ClientWebSocket();
            _cancel = new CancellationTokenSource();
            try
            {
                // Linked so that either cancelling _cancel or the 15-second timer stops the
                // handshake; a timeout comes out as an exception caught below.
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cancel.Token))
                {
                    timeout.CancelAfter(TimeSpan.FromSeconds(15));
                    await _socket.ConnectAsync(new Uri(url), timeout.Token);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("WebSocketWrapper.Connect: Throw Exceptions " + ex.Message);
                Error?.Invoke(ex);
                SetState(ConnectionState.Disconnected);
                return false;
            }

            SetState(ConnectionState.Connected);
            // Kept in locals so the loop keeps working on this connection even after a later
            // Connect or Disconnect replaces the fields.
            var socket = _socket;
            var token = _cancel.Token;
            // Not awaited; Receive catches its own exceptions.
            _ = Task.Run(() => Receive(socket, token));
            // Raised after the state is Connected and the loop is running, so a handler can send
            // at once.
            Opened?.Invoke(this);
            return true;
        }

        private async Task Receive(ClientWebSocket socket, CancellationToken token)
        {
            // A message longer than 8192 bytes comes in several reads and is collected until
            // EndOfMessage; for example, 20000 bytes arrive as 8192, 8192 and 3616.
            var buffer = new byte[8192];
            try
            {
                while (socket.State == WebSocketState.Open && !token.IsCancellationRequested)
                {
                    using (var message = new MemoryStream())
                    {
                        WebSocketReceiveResult result;
                        do
                        {
                            result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                            if (result.MessageType == WebSocketMessageType.Close)
                            {
                                // Answers the server's close. The break leaves result as Close, so
                                // nothing is raised, and once the socket is no longer Open the
                                // outer loop ends.
                                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
                                break;
                            }
                            message.Write(buffer, 0, result.Count);
                        } while (!result.EndOfMessage);

                        // Binary messages are read and then dropped.
                        if (result.MessageType == WebSocketMessageType.Text)
                            MessageReceived?.Invoke(Encoding.UTF8.GetString(message.ToArray()), this);
                    }
                }
            }
            catch (Exception ex)
            {
                // Cancelling through Disconnect or Dispose makes ReceiveAsync throw; only errors
                // without a cancel request reach Error.
                if (!token.IsCancellationRequested)
                {
                    System.Console.WriteLine("WebSocketWrapper.Receive: Throw Exceptions " + ex.Message);
                    Error?.Invoke(ex);
                }
            }

            // Only the loop of the current socket reports the end. After Disconnect or a new
            // Connect, an old loop ends quietly and does not mark the new connection as
            // Disconnected.
            if (socket == _socket)
            {
                SetState(ConnectionState.Disconnected);
                Closed?.Invoke(this);
            }
        }

        public async Task SendMessage(string message)
        {
            // Checked before queueing; if the socket closes while waiting, SendAsync throws to the
            // caller.
            if (_socket?.State != WebSocketState.Open) throw new InvalidOperationException("WebSocket is not open");
            await _send.WaitAsync();
            try
            {
                // The whole message goes as one final text frame and is cancelled with the
                // connection.
                await _socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, _cancel.Token);
            }
            finally
            {
                _send.Release();
            }
        }

        /// <summary>
        /// Closes the socket normally (waiting at most 5 s for the server) and stops receiving.
        /// </summary>
        public async Task Disconnect()
        {
            // Cleared first so the Receive loop, which ends when the token is cancelled, sees it
            // is no longer current and raises no Closed.
            var socket = _socket;
            _socket = null;
            try
            {
                if (socket?.State == WebSocketState.Open)
                {
                    using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5)))
                    {
                        // CloseOutputAsync sends the close frame without waiting for the server's
                        // reply; the token limits that send to 5 seconds.
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, timeout.Token);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("WebSocketWrapper.Disconnect: Throw Exceptions " + ex.Message);
            }
            finally
            {
                // Runs whether or not the close frame went out: the loop stops, the socket is
                // released and the state becomes Disconnected.
                _cancel?.Cancel();
                socket?.Dispose();
                SetState(ConnectionState.Disconnected);
            }
        }

        /// <summary>
        /// Releases the connection with no close handshake, no state change and no events.
        /// </summary>
        public void Dispose()
        {
            _cancel?.Cancel();
            _socket?.Dispose();
            _socket = null;
            _cancel?.Dispose();
            _cancel = null;
        }
    }
}
