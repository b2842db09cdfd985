using System.Net;
using WebSocketSharp.Server;

namespace Zenletix.SpikemarkWeb
{
    /// <summary>
    /// The web socket server the pendant talks to: SpikeService at SpikeService.Path on 127.0.0.1.
    /// </summary>
    public class WebServer
    {
        private static WebServer _Instance;
        private readonly Pendant _Pendant = new Pendant();
        private WebSocketServer _Server;

        public static WebServer Instance
        {
            get { return _Instance ?? (_Instance = new WebServer()); }
        }

        public Pendant Pendant
        {
            get { return _Pendant; }
        }

        public void Start(int port)
        {
            var server = new WebSocketServer(IPAddress.Loopback, port, false);
            // Each session's service is made with the server, so that the static broadcasts reach it.
            server.AddWebSocketService(SpikeService.Path, () => new SpikeService(server));
            server.Start();
            _Server = server;
        }

        public void Stop()
        {
            if (_Server != null)
            {
                _Server.Stop();
                _Server = null;
            }
        }
    }
}
