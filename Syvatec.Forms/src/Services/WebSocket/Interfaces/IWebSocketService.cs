/*
 * WebSocket client: connects with user and system info, closes the connection, and exposes the
 * connection state and polling time. Registered services are held in a dictionary keyed by string.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Syvatec.Forms.Models;
using Syvatec.Forms.Services.WebSocket.Services;

namespace Syvatec.Forms.Services.WebSocket.Interfaces
{
    public interface IWebSocketService
    {
        Task<bool> Connect(jsonUserinfo userInfo, jsonSysteminfo systemInfo);
        Task Close();

        WebSocketService.WebSocketConnectionState State { get; }

        int PollingTime { get; set; }

        Dictionary<string, WebSocketRegisterClass> Services { get;  }

        /// <summary>
        /// Pending subscriptions are queued as factories and dequeued first-in first-out. Each one
        /// produces its registration asynchronously when invoked.
        /// </summary>
        Queue<Func<Task<WebSocketRegisterClass>>> SubscribeServices { get; }
        Task ResetSubscription();
    }
}
