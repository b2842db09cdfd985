using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using Xunit;
using Zenletix.Spikemark;

namespace Zenletix.SpikemarkWeb.Tests
{
    /// <summary>
    /// The program started through its own start code, with the shipped show and a free port.
    /// </summary>
    public sealed class StartedProgram : IDisposable
    {
        public StartedProgram()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var settings = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json")));
            settings["Port"] = Port;
            settings["Show"] = Path.Combine(AppContext.BaseDirectory, "show.json");
            SettingsPath = Path.GetTempFileName();
            File.WriteAllText(SettingsPath, settings.ToString());
            Program.Start(SettingsPath);
        }

        public int Port { get; }
        public string SettingsPath { get; }

        public Client Connect()
        {
            return new Client("ws://127.0.0.1:" + Port + SpikeService.Path);
        }

        public void Dispose()
        {
            Program.Stop();
            File.Delete(SettingsPath);
        }
    }

    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<StartedProgram>
    {
    }

    public sealed class Client : IDisposable
    {
        private const string SuccessAnswer = "{\"Action\":\"Success\",\"Data\":\"You did it!\"}";
        private readonly BlockingCollection<string> _received = new BlockingCollection<string>();
        private WebSocket _socket;

        public Client(string url)
        {
            // websocket-sharp on .NET drops a session whose first message comes in before the server
            // has opened it (it calls Delegate.BeginInvoke, which .NET does not support), and the
            // server lists a session only once it is open: connect until a first "Success" is answered.
            for (int attempt = 1; ; attempt++)
            {
                _socket = new WebSocket(url);
                _socket.OnMessage += (s, e) => _received.Add(e.Data);
                _socket.Connect();
                Send("Success");
                var deadline = DateTime.UtcNow.AddSeconds(10);
                string msg = null;
                while (_socket.ReadyState == WebSocketState.Open && DateTime.UtcNow < deadline && !_received.TryTake(out msg, 100))
                {
                }
                if (msg != null || _received.TryTake(out msg))
                {
                    Assert.Equal(SuccessAnswer, msg);
                    return;
                }
                Assert.True(attempt < 5 && _socket.ReadyState != WebSocketState.Open, "no connection");
            }
        }

        public WebSocketState ReadyState => _socket.ReadyState;

        public void Send(string action, string spikeId = null, string motorId = null)
        {
            _socket.Send(new JObject { ["Action"] = action, ["MotorId"] = motorId, ["SpikeId"] = spikeId }.ToString());
        }

        public void SendRaw(string text) => _socket.Send(text);

        public string Next()
        {
            Assert.True(_received.TryTake(out var msg, TimeSpan.FromSeconds(10)), "no message within 10 s");
            return msg;
        }

        /// <summary>Sends "Success" and waits for its answer: the messages sent before it have been handled.</summary>
        public void Sync()
        {
            Send("Success");
            Assert.Equal(SuccessAnswer, Next());
        }

        public void Dispose() => _socket.Close();
    }
}
