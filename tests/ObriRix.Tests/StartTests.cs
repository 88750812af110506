/*
 * Checks the start path without a UI on the shared MainService. The device type set by
 * Program.Start decides which main view model's menus are checked. Selecting a menu sends a
 * ShowViewMessage on that window's token. Both error dictionaries load the same entries. One
 * logged error reaches both the broadcast action and the day's log file.
 */
using CommunityToolkit.Mvvm.Messaging;
using ObriRix.Entities;
using ObriRix.Logger;
using ObriRix.PipetteTool.HamiltonConsole.Helpers;
using ObriRix.PipetteTool.HamiltonConsole.ViewModels;

namespace ObriRix.Tests;

/// <summary>
/// Jobs 1, 2, 4, 5 and 6: the start path's non-UI part, menus, error lists and the log panel's feed.
/// </summary>
public class StartTests
{
    [Fact]
    public void WindowsStartWithLoggerAndMenus()
    {
        var mainService = Program.Start(DeviceType.Type5ML);
        Assert.NotNull(mainService.CoreService.GetServiceInstance<LoggerService>());
        // The description list is filled at start, so the "te" key is already present.
        Assert.Contains(mainService.DescrInfoList, x => x.Key == "te");

        // The 5 ml window has no DeviceItemView menu, unlike the 1 ml one below.
        var menus5ml = new ViewModelLocator().Main5mlWM.NavigationMenuList.Select(x => x.ViewName);
        Assert.Equal(new[] { "ConsoleView", "ErrorListView" }, menus5ml);

        // Switches the shared service to 1 ml before asking for MainWM.
        Program.Start(DeviceType.Type1ML);
        var menus1ml = new ViewModelLocator().MainWM.NavigationMenuList.Select(x => x.ViewName);
        Assert.Equal(new[] { "ConsoleView", "DeviceItemView", "ErrorListView" }, menus1ml);
    }

    [Fact]
    public void MenusSendTheViewToShowInTheWindow()
    {
        Program.Start(DeviceType.Type5ML);
        var shown = new List<(string token, ShowViewMessage message)>();
        var recipient = new object();
        // Both tokens register under one recipient, so the single UnregisterAll below removes
        // both.
        foreach (var token in new[] { "Hamilton5mlConsole", "HamiltonConsole" })
            WeakReferenceMessenger.Default.Register<ShowViewMessage, string>(recipient, token, (_, m) => shown.Add((token, m)));

        var main5ml = new ViewModelLocator().Main5mlWM;
        main5ml.SelectedMenu = main5ml.NavigationMenuList.Single(x => x.ViewName == "ErrorListView");
        main5ml.SelectedMenuCommand.Execute(null);
        var main1ml = new ViewModelLocator().MainWM;
        main1ml.SelectedMenu = main1ml.NavigationMenuList.Single(x => x.ViewName == "ConsoleView");
        main1ml.SelectedMenuCommand.Execute(null);
        WeakReferenceMessenger.Default.UnregisterAll(recipient);

        // A menu's view shows inside the window: Main5mlWindow opens a window only for Dialog,
        // MainWindow only for ChildWindow.
        Assert.Equal(2, shown.Count);
        // The messages arrive in the order the two commands were run.
        Assert.Equal(("Hamilton5mlConsole", "ErrorListView", ViewType.View), (shown[0].token, shown[0].message.ViewName, shown[0].message.ViewType));
        Assert.Equal(("HamiltonConsole", "ConsoleView", ViewType.View), (shown[1].token, shown[1].message.ViewName, shown[1].message.ViewType));
        // Data carries the selected menu item itself, not a copy.
        Assert.Same(main1ml.SelectedMenu, shown[1].message.Data);
    }

    [Fact]
    public void ErrorListsOf1mlAnd5ml()
    {
        // Both namespaces define PipetteDictionary, so the names are written out in full.
        var errors1ml = new PipetteTool.HamiltonConsole.PipetteDevices.HamiltonDevices.PipetteDictionary().LoadErrorInfoDictionary();
        var errors5ml = new PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices.PipetteDictionary().LoadErrorInfoDictionary();
        Assert.Equal("执行成功", errors1ml[0]);
        Assert.Contains("tip", errors1ml[75]);
        Assert.Equal(errors1ml, errors5ml);
    }

    [Fact]
    public void LogEntriesReachTheLogPanelAndTheLogFile()
    {
        var mainService = Program.Start(DeviceType.Type5ML);
        var received = new List<LogEntity>();
        // The panel's action is saved and restored in finally, so later tests still feed the panel
        // even if LogError throws.
        var panel = mainService.LoggerBroadcastAction;
        mainService.LoggerBroadcastAction = received.Add;
        try
        {
            mainService.CoreService.Logger.LogError("适配器测试日志", LogEvent.Error);
        }
        finally
        {
            mainService.LoggerBroadcastAction = panel;
        }

        var entity = Assert.Single(received);
        // The sender is the calling class, here StartTests.
        Assert.Equal(("StartTests", LogLevel.Error, "适配器测试日志"), (entity.Sender, entity.Level, entity.Context));
        // The file is named after the entry's creation date, e.g. 20240105.log, under Log, with
        // lines formatted as [Level][Sender]: text.
        Assert.Contains("[Error][StartTests]: 适配器测试日志", File.ReadAllText(Path.Combine("Log", $"{entity.Crtime:yyyyMMdd}.log")));
    }
}
