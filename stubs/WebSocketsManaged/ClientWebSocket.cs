// Stand-in for the managed WebSocket client package (System.Net.WebSockets.Managed), which NuGet
// does not serve here: only the members EdoProtocol calls, handed on to the framework's own
// System.Net.WebSockets.ClientWebSocket.
using System.Threading;
using System.Threading.Tasks;

namespace System.Net.WebSockets.Managed
{
    public sealed class ClientWebSocket : IDisposable
    {
        private readonly System.Net.WebSockets.ClientWebSocket ws = new System.Net.WebSockets.ClientWebSocket();

        public ClientWebSocketOptions Options { get { return ws.Options; } }

        public WebSocketState State { get { return ws.State; } }

        public Task ConnectAsync(Uri uri, CancellationToken cancellationToken)
        {
            return ws.ConnectAsync(uri, cancellationToken);
        }

        public Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, CancellationToken cancellationToken)
        {
            return ws.ReceiveAsync(buffer, cancellationToken);
        }

        public Task SendAsync(ArraySegment<byte> buffer, WebSocketMessageType messageType, bool endOfMessage, CancellationToken cancellationToken)
        {
            return ws.SendAsync(buffer, messageType, endOfMessage, cancellationToken);
        }

        public Task CloseAsync(WebSocketCloseStatus closeStatus, string statusDescription, CancellationToken cancellationToken)
        {
            return ws.CloseAsync(closeStatus, statusDescription, cancellationToken);
        }

        public void Dispose()
        {
            ws.Dispose();
        }
    }
}
