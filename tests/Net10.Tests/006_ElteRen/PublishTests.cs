using System.Diagnostics.Tracing;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using ElteRen.Interfaces;
using ElteRen.Models;
using Net10.Tests.Part004;
using Xunit;

namespace Net10.Tests.Part006;

/// <summary>What the ConditionPublisher writes: XU commands, tunings, UDP, telemetry, logs.</summary>
[Collection("StandIn")]
public class PublishTests
{
    /// <summary>Lid position, active app list and volume go to the Brinovel speakers' control module.</summary>
    [Fact]
    public void ConditionsArePublishedAsXuCommands()
    {
        using var machine = new ElteRenMachine();

        // SetLidPosition Clamshell; SetActiveAppList [Teams]; SetVolume -6.02 dB in 16.16 fixed point.
        Assert.Equal(["0400000001000000", "02000000010000000500" + Convert.ToHexString("Teams"u8) + "00", "10000000BAFAF9FF"],
            machine.XuCommands());
    }

    /// <summary>A Brinovel device plugged in later gets its own publish of the current conditions.</summary>
    [Fact]
    public void AnAddedBrinovelDeviceIsPublishedTo()
    {
        using var machine = new ElteRenMachine();
        machine.Home.Write("""{ "modules": [ { "classId": "{8640D53B-D93C-4541-9FBF-09268A7FC943}" } ] }""",
            "audio", "modules", ElteRenMachine.HeadphonesModules + ".json");

        machine.Home.Write(ElteRenMachine.EndpointsWithHeadphones(), ElteRenMachine.EndpointsFile);
        StandInFolder.WaitFor(() => File.Exists(machine.Home.PathOf("audio", "modules", ElteRenMachine.HeadphonesModules + ".log")) &&
                                    machine.Home.Read("audio", "modules", ElteRenMachine.HeadphonesModules + ".log").Contains("0400000001000000"), 10000);
    }

    /// <summary>Headphones take the use-case INI named by the SSIDEx their control module answers.</summary>
    [Fact]
    public void HeadphonesUseTheIniOfTheirSsidEx()
    {
        var ssidEx = "SSIDEX-0012AB";
        var reply = Convert.ToHexString(BitConverter.GetBytes(ssidEx.Length * 2)) + Convert.ToHexString(Encoding.Unicode.GetBytes(ssidEx));
        using var machine = new ElteRenMachine(state: home =>
        {
            home.Write(ElteRenMachine.EndpointsWithHeadphones(), ElteRenMachine.EndpointsFile);
            home.Write($$"""{ "modules": [ { "classId": "{8640D53B-D93C-4541-9FBF-09268A7FC943}" } ], "xu": { "13": "{{reply}}" } }""",
                "audio", "modules", ElteRenMachine.HeadphonesModules + ".json");
            home.Write("[Headset]\nendpoints=Headphones\nefx_left=EFX_HP12_L\nefx_right=EFX_HP12_R\n", "usecases_12.ini");
        });

        string[] fx = [.. ElteRenMachine.FxProperties];
        fx[^3] = "{bbbbbbbb-0000-0000-0000-000000000003}";
        StandInFolder.WaitFor(() => File.Exists(machine.Home.PathOf(fx)) && machine.Home.Read(fx).Contains("EFX_HP12_L"));
    }

    /// <summary>The INI's first matching use case is written as tunings; a changed condition picks another.</summary>
    [Fact]
    public void UseCaseTuningsAreWrittenToTheRegistry()
    {
        using var machine = new ElteRenMachine();

        StandInFolder.WaitFor(() => machine.Home.Read(ElteRenMachine.FxProperties).Contains("EFX_CALL_L"));
        machine.Home.Write(ElteRenMachine.EndpointsJson(0.5, "Inactive", false), ElteRenMachine.EndpointsFile);
        StandInFolder.WaitFor(() => machine.Home.Read(ElteRenMachine.FxProperties).Contains("EFX_DEF_L"), 15000);
    }

    /// <summary>A UDP posture packet is the hinge source, and posture changes are relayed out.</summary>
    [Fact]
    public void UdpPostureIsReceivedAndRelayed()
    {
        // The relay also goes to the fixed CLPS port; a port nobody listens on makes the next send fail.
        using var clps = new UdpClient(new IPEndPoint(IPAddress.Loopback, 59195));
        using var relay = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var relayPort = ((IPEndPoint)relay.Client.LocalEndPoint!).Port;
        var sourcePort = FreeUdpPort();
        using var machine = new ElteRenMachine($"""
            <value name="SourceFromUdpPort" type="string">{sourcePort}</value>
            <value name="SubscriberIpAddress" type="string">127.0.0.1:{relayPort}</value>
            """);
        Assert.IsType<UdpContortion>(ElteRenMachine.Service<IProvideContortion>());

        var posture = JsonSerializer.Serialize(new { Type = typeof(ContortionEventArgs).AssemblyQualifiedName,
            Data = JsonSerializer.Serialize(new { Contortion = (int)Contortion.Tent, ScreenAngle = 100, HingeAngle = 250 }) });
        using var sender = new UdpClient();
        sender.Send(Encoding.ASCII.GetBytes(posture), new IPEndPoint(IPAddress.Loopback, sourcePort));

        StandInFolder.WaitFor(() => machine.LastLidPosition() == (int)Contortion.Tent);
        var relayed = new List<string>();
        while (!relayed.Any(r => r.Contains("ContortionEventArgs") && r.Contains("250")))
        {
            var receive = relay.ReceiveAsync();
            Assert.True(receive.Wait(5000), "nothing relayed");
            relayed.Add(Encoding.ASCII.GetString(receive.Result.Buffer));
        }
    }

    /// <summary>Telemetry events for a default endpoint change and for written tunings.</summary>
    [Fact]
    public void TelemetryEventsAreRaised()
    {
        using var listener = new TelvevexListener();
        using var machine = new ElteRenMachine();
        ElteRenMachine.Service<ElteRen.Helper.TelemetryReporter>();

        machine.Home.Write(File.ReadAllText(machine.Home.PathOf(ElteRenMachine.EndpointsFile)).Replace("\"Console\", \"Multimedia\"]", "\"Console\", \"Multimedia\", \"Communications\"]"),
            ElteRenMachine.EndpointsFile);
        StandInFolder.WaitFor(() => listener.Payloads(7).Any(p => p.Contains("Default_device_id")));
        Assert.Contains(listener.Payloads(8), p => p.Contains("Left_tuning_bin: EFX_CALL_L"));
    }

    /// <summary>A use-case change goes to the event log.</summary>
    [Fact]
    public void UseCaseChangesAreLogged()
    {
        using var machine = new ElteRenMachine();

        StandInFolder.WaitFor(() => File.Exists(machine.Home.PathOf("eventlog", "Application.log")) &&
                                    machine.Home.Read("eventlog", "Application.log").Contains("UseCase Name:              Teams call"));
    }

    /// <summary>
    /// Resume republishes the same conditions; a locked session publishes nothing and its
    /// unlock rewrites; an unchanged condition is not republished.
    /// </summary>
    [Fact]
    public void ResumeAndSessionSwitchRepublish()
    {
        using var machine = new ElteRenMachine();
        var published = machine.XuCommands().Count;

        machine.Home.Write("suspend", "power", "state");
        Thread.Sleep(500);
        machine.Home.Write("resume", "power", "state");
        StandInFolder.WaitFor(() => machine.XuCommands().Count == published + 3);

        machine.Home.Write("SessionLock", "session", "switch");
        Thread.Sleep(500);
        machine.Home.Write(ElteRenMachine.EndpointsJson(0.25, "Active", false), ElteRenMachine.EndpointsFile);
        Thread.Sleep(1000);
        Assert.Equal(published + 3, machine.XuCommands().Count);
        machine.Home.Write("SessionUnlock", "session", "switch");
        StandInFolder.WaitFor(() => machine.XuCommands().Count == published + 6);

        machine.Home.Write(ElteRenMachine.EndpointsJson(0.25, "Active", true), ElteRenMachine.EndpointsFile);
        Thread.Sleep(1000);
        Assert.Equal(published + 6, machine.XuCommands().Count);
    }

    private static int FreeUdpPort()
    {
        using var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
    }

    /// <summary>Collects the payloads of ElteRen's telemetry EventSource by event id.</summary>
    private sealed class TelvevexListener : EventListener
    {
        private readonly List<(int Id, string Payload)> _events = [];

        protected override void OnEventSourceCreated(EventSource source)
        {
            if (source.Guid == new Guid("D4A1F9B2-3C6E-4F8B-9A2E-1F7D2C9E8A3B"))
            {
                EnableEvents(source, EventLevel.Informational);
            }
        }

        protected override void OnEventWritten(EventWrittenEventArgs e)
        {
            lock (_events) _events.Add((e.EventId, e.Payload?.FirstOrDefault()?.ToString() ?? ""));
        }

        public List<string> Payloads(int id)
        {
            lock (_events) return _events.Where(e => e.Id == id).Select(e => e.Payload).ToList();
        }
    }
}
