/*
 * Shows the pipette services held by the MainService singleton as a paged list. On load it reuses
 * the shared list, or fills it through an asynchronous serial-number reload when the list is
 * empty. In both cases it broadcasts a "DeviceSelectedChanged" NotifierMessage1ml so that other
 * view models react to the current device. The view's selection command sends the same message.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using ObriRix.PipetteTool.HamiltonConsole.Models;
using ObriRix.PipetteTool.HamiltonConsole.PipetteDevices.HamiltonDevices;
using ObriRix.WpfInfrastructure.Abstractions;

namespace ObriRix.PipetteTool.HamiltonConsole.ViewModels
{
    public class DeviceViewModel : ViewEntitiesBaseEx<PipetteService>
    {
        public DeviceViewModel() { }
        public IList<PipetteService> Services { get; set; }
        private MainService mainService => MainService.Instance;
        protected override Func<PipetteService, bool> SelectFunc => null;
        protected override void LoadDatas()
        {
            if (mainService.PipetteServiceList.Count == 0)
            {
                LoadSerialNumberList();
            }
            else
            {
                // Setting an empty list and raising the notification first makes bindings drop
                // their items, so assigning the shared list afterwards is seen even when it is the
                // same object as before.
                PaginationEntities.Entities = new List<PipetteService>();
                OnPropertyChanged("PaginationEntities");

                PaginationEntities.Entities = mainService.PipetteServiceList;
                WeakReferenceMessenger.Default.Send(new NotifierMessage1ml()
                {
                    Token = "DeviceSelectedChanged"
                });
            }

            // An empty property name tells bindings that every property changed. On the empty-list
            // path this runs before the asynchronous load has finished, and that load raises its
            // own message when it completes.
            OnPropertyChanged(string.Empty);
        }
        /// <summary>
        /// This is async void, so nothing can await it. It catches and logs its own exceptions, and
        /// the finally block always decrements the counter that the increment raised together with
        /// its busy text.
        /// </summary>
        private async void LoadSerialNumberList()
        {
            IncrementCallCounter("正在加载移液枪..");
            try
            {
                // The message goes out only after the await succeeds. If the reload fails, only a
                // log entry is written and no selection message is sent.
                PaginationEntities.Entities = await mainService.OnReLoadSerialNumberList();
                OnDeviceSelectedChanged();
            }
            catch (Exception ex)
            {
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
            this.DeviceSelectedChangedCommand = new RelayCommand(OnDeviceSelectedChanged);
        }
        private void OnDeviceSelectedChanged()
        {
            WeakReferenceMessenger.Default.Send(new NotifierMessage1ml()
            {
                Token = "DeviceSelectedChanged"
            });
        }
    }
}
