using CLAudioBackgroundProcess;
using ElteRen.Helper;
using Net10.Tests.Part004;
using Net10.Tests.Part006;
using Xunit;

namespace Net10.Tests.Part007;

[Collection("StandIn")]
public class ProgramTests
{
    /// <summary>
    /// Main hibernates for the toggle's seconds, then starts the source models (the first
    /// XU commands), and exits when a newer instance starts.
    /// </summary>
    [Fact]
    public void MainStartsAfterTheHibernationAndTheNewestInstanceWins()
    {
        using var machine = new ElteRenMachine("""<value name="StartupHibernationSecs" type="string">2</value>""", start: false);

        var main = Task.Run(() => typeof(ClabProcess).Assembly.EntryPoint!.Invoke(null, [Array.Empty<string>()]));
        Thread.Sleep(1000);
        Assert.Empty(machine.XuCommands());
        StandInFolder.WaitFor(() => machine.XuCommands().Count >= 3, 15000);
        Assert.False(main.IsCompleted);

        _ = new SingleInstanceMediator();
        Assert.True(main.Wait(10000), "the older instance did not exit");
    }
}
