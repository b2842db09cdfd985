/*
 * A WebSocket endpoint that lets clients copy a motor's current position into a spike or select a
 * spike to load as that motor's next movement, while static methods push spike changes to every
 * client of the service. Each incoming JSON text is parsed into SpikeSocketMessage and dispatched
 * on its Action string. "SelectSpike" stores the id on the pendant first, and LoadSpike then reads
 * it back from there. The static broadcasters depend on a server kept in a static field that only
 * the constructor taking a server sets; until then they send nothing.
 */
using Newtonsoft.Json;
using System;
using WebSocketSharp.Server;
using WebSocketSharp;
using Zenletix.SpikemarkCore.Spikes;
using Zenletix.SpikemarkCore;

namespace Zenletix.SpikemarkWeb
{
    public class SpikeService : WebSocketBehavior
    {
        /// <summary>
        /// Shared by all instances and by the static broadcasters; each instance built with a
        /// server overwrites it.
        /// </summary>
        private static WebSocketServer _SocketServer;
        private MovementCollection _cueList;
        /// <summary>
        /// The broadcasters look up their sessions under this path, so the service has to be
        /// registered under the same value.
        /// </summary>
        private static String _Path = "/Spike";

        public static String Path
        {
            get { return _Path; }
        }

        private static WebSocketServer SocketServer {
            get { return _SocketServer; }
            set { _SocketServer = value; }
        }

        public SpikeService(WebSocketServer sock)
        {
            _cueList = new MovementCollection();
            SocketServer = sock;
        }

        /// <summary>
        /// Leaves the static server as it was, so broadcasts still rely on an earlier instance
        /// having stored one.
        /// </summary>
        public SpikeService()
        {
            _cueList = new MovementCollection();
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            SpikeSocketMessage sMsg = JsonConvert.DeserializeObject<SpikeSocketMessage>(e.Data);

            // Actions not named in a case are ignored without any reply.
            switch (sMsg.Action)
            {
                case "UpdateSpikePosition":
                    // The motor id is passed along, but UpdateSpikePosition takes the motor from
                    // the pendant's selected stagehand instead.
                    UpdateSpikePosition(sMsg.MotorId, sMsg.SpikeId);
                    break;
                case "SelectSpike":
                    // Must come before LoadSpike, which reads the selection from the pendant
                    // rather than from its argument.
                    WebServer.Instance.Pendant.SelectedSpike = sMsg.SpikeId;
                    LoadSpike(sMsg.SpikeId);
                    break;
                case "Success":
                    // Goes to every session of this service, not only to the sender.
                    Sessions.Broadcast(JsonConvert.SerializeObject(new { Action = "Success", Data = "You did it!" }));
                    break;
            }
        }

        protected override void OnError(WebSocketSharp.ErrorEventArgs e)
        {
            //The safest thing to do when things go wrong is to stop what we are doing
            WebServer.Instance.Pendant.StopMotion();
        }

        /// <summary>
        /// Each static broadcaster in this class does nothing when no server has been stored, so
        /// calls made before setup are lost.
        /// </summary>
        public static void UpdateSpikeName(String name, Guid sid)
        {
            if (SocketServer != null)
            {
                var UpdateSpikeNameMsg = new
                {
                    Action = "UpdateSpikeName",
                    Value = name,
                    SpikeId = sid.ToString()
                };

                SocketServer.
                    WebSocketServices[Path]
                    .Sessions.Broadcast(JsonConvert.SerializeObject(UpdateSpikeNameMsg));
            }
        }

        public static void UpdateSpikeValue(double val, Guid sid)
        {
            if (SocketServer != null)
            {
                var UpdateSpikeValueMsg = new
                {
                    Action = "UpdateSpikeValue",
                    Value = val,
                    SpikeId = sid.ToString()
                };

                SocketServer.
                    WebSocketServices[Path]
                    .Sessions.Broadcast(JsonConvert.SerializeObject(UpdateSpikeValueMsg));
            }
        }

        public static void RemoveSpike(Guid sid)
        {
            if (SocketServer != null)
            {
                var removeSpikeMsg = new
                                         {
                                             Action = "RemoveSpike",
                                             SpikeId = sid.ToString()
                                         };
                SocketServer.WebSocketServices[Path].Sessions.Broadcast(JsonConvert.SerializeObject(removeSpikeMsg));
            }
        }

        public static void AddSpike(Guid sid, Spike spike)
        {
            if (SocketServer != null)
            {
                // The whole Spike object is serialized into the message, next to its id as a
                // string.
                var addSpikeMsg = new
                {
                    Action = "AddSpike",
                    Spike = spike,
                    SpikeId = sid.ToString(),
                };
                SocketServer.WebSocketServices[Path].Sessions.Broadcast(JsonConvert.SerializeObject(addSpikeMsg));
            }
        }

        /// <summary>
        /// LoadSpike sends this when a spike lies beyond a travel limit that the motor has already
        /// passed on the same side.
        /// </summary>
        public static void IllegalSpikeExecution(Guid sid)
        {
            if (SocketServer != null)
            {
                var illegalSpikeExecution = new
                {
                    Action = "IllegalSpike",
                    SpikeId = sid.ToString()
                };

                SocketServer
                    .WebSocketServices[Path].Sessions.Broadcast(JsonConvert.SerializeObject(illegalSpikeExecution));
            }
        }

        public static void SpikeLoaded()
        {
            if (SocketServer != null)
            {
                var msg = new
                {
                    Action = "SpikeLoaded"
                };

                SocketServer
                    .WebSocketServices[Path].Sessions.Broadcast(JsonConvert.SerializeObject(msg));
            }
        }

        public static void SpikeUnloaded()
        {
            if(SocketServer != null)
            {
                var msg = new
                              {
                                  Action = "SpikeUnloaded"
                              };

                SocketServer
                    .WebSocketServices[Path].Sessions.Broadcast(JsonConvert.SerializeObject(msg));
            }
        }

        public void UpdateSpikePosition(String mid, string sid)
        {
            // "0" means no spike is selected. The pendant's selected stagehand must hold a Guid
            // string, or the Guid constructor throws FormatException.
            if (sid != "0")
            {
                Guid motorID = new Guid(WebServer.Instance.Pendant.SelectedStageHand);
                Guid spikeID = new Guid(sid);
                Motor selectedMotor = Show.Instance.Stagehands.GetById(motorID);
                if (selectedMotor != null)
                {
                    // Records where the motor stands now as the spike's target value.
                    selectedMotor.GetSpikeByID(spikeID).Value = selectedMotor.Position.Value;
                }
            }
        }

        /// <summary>
        /// The sId argument is not read. A deselected spike ("0") broadcasts SpikeUnloaded;
        /// otherwise the stagehand, motor, spike and new movement must all be present, and if any
        /// is missing nothing is broadcast.
        /// </summary>
        public void LoadSpike(String sId)
        {
            if (WebServer.Instance.Pendant.SelectedSpike == "0")
            {
                SpikeUnloaded();
                return;
            }

            //Figure out which stagehand to load cues for
            if (WebServer.Instance.Pendant.SelectedStageHand != "0")
            {
                Motor m = WebServer.Instance.Pendant.GetSelectedMotor();

                if (m != null)
                {
                    var s = WebServer.Instance.Pendant.GetSelectedSpike();

                    if (s != null)
                    {
                        var mov = NewMovePlease(m);
                        if (mov != null)
                        {
                            mov.Position = s;
                            // Example: with MaxForward 100, a motor at 105 and a spike at 120 is
                            // rejected, while a motor at 90 with the same spike loads. Only a
                            // motor and a spike that are both past the same limit trigger the
                            // rejection.
                            if ((s.Value > m.Position.MaxForward && m.Position.Value > m.Position.MaxForward) 
                                || (s.Value < m.Position.MinReverse && m.Position.Value < m.Position.MinReverse))
                            {
                                IllegalSpikeExecution(s.ID);
                            }
                            else
                            {
                                // The pendant keeps this movement as its current one before the
                                // motor loads it.
                                WebServer.Instance.Pendant.MTPMovement = mov;
                                m.LoadMovement(mov);

                                SpikeLoaded();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the movement on the WPF application's dispatcher thread through a synchronous
        /// Invoke, so the caller blocks until it exists and the closure writes it back into mov.
        /// This needs Application.Current to be running.
        /// </summary>
        private Zenletix.SpikemarkCore.Movements.MotorMovement NewMovePlease(Motor m)
        {
            Zenletix.SpikemarkCore.Movements.MotorMovement mov = null;

            System.Windows.Application.Current.Dispatcher.Invoke(() => { mov = new Zenletix.SpikemarkCore.Movements.MotorMovement(m); }
                );

            return mov;
        }

        /// <summary>
        /// Shape of the JSON that clients send; ids arrive as strings, with "0" meaning none
        /// selected.
        /// </summary>
        public class SpikeSocketMessage
        {
            private string _Action;
            private string _MotorId;
            private string _SpikeId;

            public string Action { 
                get { return _Action; }
                set { _Action = value; }
            }

            public string MotorId
            {
                get { return _MotorId; }
                set { _MotorId = value; }
            }

            public string SpikeId
            {
                get { return _SpikeId; }
                set { _SpikeId = value; }
            }

            public SpikeSocketMessage(string a, string m, string s)
            {
                this.Action = a;
                this.MotorId = m;
                this.SpikeId = s;
            }
        }
    }
}
