/*
 * Lists 5 ml pipette services for selection, reusing MainService's list when it already holds
 * entries and loading it through MainService otherwise. Either path ends by broadcasting
 * "Device5mlSelectedChanged" so other view models can refresh, and the command raises the same
 * message when the user changes the selection.
 */
using System;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using ObriRix.PipetteTool.HamiltonConsole.Models;
using ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.Hamilton5mlDevices;
using ObriRix.WpfInfrastructure.Abstractions;

namespace ObriRix.PipetteTool.HamiltonConsole.ViewModels;

public class Device5mlViewModel : ViewEntitiesBaseEx<Pipette5mlService>
{
    private MainService mainService => MainService.Instance;

    protected override Func<Pipette5mlService, bool> SelectFunc => null;

    protected override void LoadDatas()
    {
        // An empty service list triggers a load; otherwise the existing instances are shown.
        if (mainService.Pipette5mlServiceList.Count == 0)
        {
            // The load runs as async void, so LoadDatas continues at once and the notification
            // below fires before the loaded entities arrive.
            LoadSerialNumberList();
        }
        else
        {
            PaginationEntities.Entities = mainService.Pipette5mlServiceList;
            WeakReferenceMessenger.Default.Send(new NotifierMessage5ml { Token = "Device5mlSelectedChanged" });
        }


        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// 读取设备序列号
    /// </summary>
    private async void LoadSerialNumberList()
    {
        // Paired with the decrement in finally so the busy counter is released even when loading
        // fails.
        IncrementCallCounter("正在加载移液枪..");
        try
        {
            PaginationEntities.Entities = await mainService.OnReLoadSerialNumberList5ml();
            OnDeviceSelectedChanged();
        }
        catch (Exception ex)
        {
            // Exceptions are logged here because none can reach a caller of an async void method.
            Logger.LogException(ex, "加载移液枪失败");
        }
        finally
        {
            DecrementCallCounter();
        }
    }

    public RelayCommand DeviceSelectedChangedCommand { get; set; }
    protected override void Register()
    {
        base.Register();
        DeviceSelectedChangedCommand = new RelayCommand(OnDeviceSelectedChanged);
    }

    private void OnDeviceSelectedChanged()
    {
        WeakReferenceMessenger.Default.Send(new NotifierMessage5ml { Token = "Device5mlSelectedChanged" });
    }
}
