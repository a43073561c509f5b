using BRAVANIA.Equipment.Abstractions;
using BRAVANIA.Equipment.States;

namespace Plugin.Platform.Equipment.Tests;

public sealed class SmokeTests
{
    [Fact]
    public async Task Start_builds_the_model_idle()
    {
        using var host = new TestHost();
        await host.StartAsync();
        var system = host.Get<IEquipmentSystem>();
        Assert.Equal(EquipmentState.Idle, system.Equipment.StateMachine.CurrentState);
        Assert.Equal(2, system.Stations.Count);
    }
}
