using ObriRix.Logger;
using ObriRix.PipetteTool.HamiltonConsole.Helpers;
using ObriRix.PipetteTool.HamiltonConsole.ViewModels;

namespace ObriRix.Tests;

/// <summary>
/// Jobs 1 and 2: the start path's non-UI part.
/// </summary>
public class StartTests
{
    [Fact]
    public void WindowsStartWithLoggerAndMenus()
    {
        var mainService = Program.Start(DeviceType.Type5ML);
        Assert.NotNull(mainService.CoreService.GetServiceInstance<LoggerService>());
        Assert.Contains(mainService.DescrInfoList, x => x.Key == "te");

        var menus5ml = new ViewModelLocator().Main5mlWM.NavigationMenuList.Select(x => x.ViewName);
        Assert.Equal(new[] { "ConsoleView", "ErrorListView" }, menus5ml);

        Program.Start(DeviceType.Type1ML);
        var menus1ml = new ViewModelLocator().MainWM.NavigationMenuList.Select(x => x.ViewName);
        Assert.Equal(new[] { "ConsoleView", "DeviceItemView", "ErrorListView" }, menus1ml);
    }
}
