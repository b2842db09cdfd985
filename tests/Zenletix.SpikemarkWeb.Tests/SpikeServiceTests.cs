using System;
using System.Threading;
using Xunit;
using Zenletix.SpikemarkCore;
using Zenletix.SpikemarkCore.Movements;
using Zenletix.SpikemarkCore.Spikes;

namespace Zenletix.SpikemarkWeb.Tests
{
    [Collection("Program")]
    public class SpikeServiceTests
    {
        private readonly StartedProgram _program;

        public SpikeServiceTests(StartedProgram program)
        {
            _program = program;
        }

        private static Pendant Pendant => WebServer.Instance.Pendant;

        [Fact]
        public void ClientConnectsToTheStartedServer()
        {
            using var client = _program.Connect();

            Assert.Equal(WebSocketSharp.WebSocketState.Open, client.ReadyState);
            Assert.Equal(8000, Pendant.GetSelectedMotor().Position.MaxForward);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UpdateSpikePositionStoresTheSelectedMotorsPosition(bool realSpike)
        {
            Motor motor = Pendant.GetSelectedMotor();
            Spike spike = motor.Spikes[1];
            spike.Value = 1;
            motor.Position.Value = 3210.5;
            using var client = _program.Connect();

            client.Send("UpdateSpikePosition", realSpike ? spike.ID.ToString() : "0", motor.ID.ToString());
            client.Sync();

            Assert.Equal(realSpike ? 3210.5 : 1, spike.Value);
        }

        [Fact]
        public void SelectSpikeSetsTheSelectionAndZeroUnloads()
        {
            string spikeId = Pendant.GetSelectedMotor().Spikes[0].ID.ToString();
            using var client = _program.Connect();

            client.Send("SelectSpike", spikeId);
            client.Sync();
            Assert.Equal(spikeId, Pendant.SelectedSpike);

            client.Send("SelectSpike", "0");
            Assert.Equal("{\"Action\":\"SpikeUnloaded\"}", client.Next());
            Assert.Equal("0", Pendant.SelectedSpike);
        }

        [Fact]
        public void SuccessIsBroadcastToEverySession()
        {
            using var first = _program.Connect();
            using var second = _program.Connect();

            first.Send("Success");

            Assert.Equal("{\"Action\":\"Success\",\"Data\":\"You did it!\"}", second.Next());
        }

        [Fact]
        public void AnErrorInASessionStopsMotion()
        {
            Motor motor = Pendant.GetSelectedMotor();
            var mov = new MotorMovement(motor) { Position = motor.Spikes[0] };
            Pendant.MTPMovement = mov;
            motor.LoadMovement(mov);
            using var client = _program.Connect();

            client.SendRaw("not a message");

            Assert.True(SpinWait.SpinUntil(() => Pendant.MTPMovement == null, 5000));
            Assert.Null(motor.LoadedMovement);
        }

        [Theory]
        [InlineData("UpdateSpikeName", "{\"Action\":\"UpdateSpikeName\",\"Value\":\"Top\",\"SpikeId\":\"$\"}")]
        [InlineData("UpdateSpikeValue", "{\"Action\":\"UpdateSpikeValue\",\"Value\":12.5,\"SpikeId\":\"$\"}")]
        [InlineData("RemoveSpike", "{\"Action\":\"RemoveSpike\",\"SpikeId\":\"$\"}")]
        [InlineData("AddSpike", "{\"Action\":\"AddSpike\",\"Spike\":{\"ID\":\"$\",\"Value\":12.5},\"SpikeId\":\"$\"}")]
        [InlineData("IllegalSpikeExecution", "{\"Action\":\"IllegalSpike\",\"SpikeId\":\"$\"}")]
        [InlineData("SpikeLoaded", "{\"Action\":\"SpikeLoaded\"}")]
        [InlineData("SpikeUnloaded", "{\"Action\":\"SpikeUnloaded\"}")]
        public void StaticBroadcastsReachClients(string broadcast, string expected)
        {
            var id = Guid.NewGuid();
            using var client = _program.Connect();

            switch (broadcast)
            {
                case "UpdateSpikeName": SpikeService.UpdateSpikeName("Top", id); break;
                case "UpdateSpikeValue": SpikeService.UpdateSpikeValue(12.5, id); break;
                case "RemoveSpike": SpikeService.RemoveSpike(id); break;
                case "AddSpike": SpikeService.AddSpike(id, new Spike { ID = id, Value = 12.5 }); break;
                case "IllegalSpikeExecution": SpikeService.IllegalSpikeExecution(id); break;
                case "SpikeLoaded": SpikeService.SpikeLoaded(); break;
                case "SpikeUnloaded": SpikeService.SpikeUnloaded(); break;
            }

            Assert.Equal(expected.Replace("$", id.ToString()), client.Next());
        }
    }
}
