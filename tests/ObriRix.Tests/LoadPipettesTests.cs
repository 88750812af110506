using CommunityToolkit.Mvvm.Messaging;
using ObriRix.PipetteTool.HamiltonConsole.Helpers;
using ObriRix.PipetteTool.HamiltonConsole.ViewModels;

namespace ObriRix.Tests;

/// <summary>
/// Jobs 7 and 8: loading the pipettes through the device view models and the adapter stand-in
/// (one adapter at index 0, pipettes 1 and 2; indexes 1-9 don't open).
/// </summary>
public class LoadPipettesTests
{
    [Fact]
    public void Load1mlKeepsAnsweringIdsAndRefreshesConsole()
    {
        var services = Program.Load1ml();

        var service = Assert.Single(services);
        Assert.Equal(0u, service.Config.DeviceIndex);
        Assert.Equal("STUBCAN0001", service.Config.SerialNumber);
        Assert.Equal(new uint[] { 1, 2 }, service.PipetteList.Select(x => x.Id));

        var console = new ViewModelLocator().ConsoleVM;
        new ViewModelLocator().DeviceVM.DeviceSelectedChangedCommand.Execute(null);
        Assert.Equal(new uint[] { 1, 2 }, console.PipetteList.Select(x => x.Id));

        // A second console view model (a host's own container) is refreshed too.
        var second = new ConsoleViewModel();
        second.Initialize(Program.Start(DeviceType.Type1ML).CoreService, "");
        second.PipetteList = [];
        new ViewModelLocator().DeviceVM.DeviceSelectedChangedCommand.Execute(null);
        Assert.Equal(new uint[] { 1, 2 }, second.PipetteList.Select(x => x.Id));
    }

    [Fact]
    public void Load5mlKeepsAnsweringIds()
    {
        var services = Program.Load5ml();

        var service = Assert.Single(services);
        Assert.Equal("debug_STUBCAN0001", service.Name);
        Assert.Equal(new uint[] { 1, 2 }, service.PipetteList.Select(x => x.Id));
        Assert.Equal(new uint[] { 1, 2 }, new ViewModelLocator().Console5mlVM.PipetteList.Select(x => x.Id));
    }
}
