/*
 * Builds the navigation menu for the 5 ml console window and switches views when the menu
 * selection changes. LoadDatas fills the menu and selects its first entry. Register creates the
 * command the view invokes. On invocation the command sends a ShowViewMessage for the selected
 * entry on the "Hamilton5mlConsole" channel, which the window's content host is expected to
 * receive.
 */
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using ObriRix.Entities;
using ObriRix.PipetteTool.HamiltonConsole.Helpers;
using ObriRix.WpfInfrastructure.Abstractions;

namespace ObriRix.PipetteTool.HamiltonConsole.ViewModels
{
    public class Main5mlWindowModel : ViewModelBaseEx
    {
        public Main5mlWindowModel()
        {
        }
        public NavigationMenu SelectedMenu { get; set; }
        public IList<NavigationMenu> NavigationMenuList { get; set; }
        protected override void LoadDatas()
        {
            base.LoadDatas();
            LoadMenus();
        }
        private void LoadMenus()
        {
            var menuList = new List<NavigationMenu>();
            menuList.Add(new()
            {
                Code = "1",
                Descr = "控制",
                Header = "控制",
                DisplaySort = 1,
                IconKind = "Console",
                ViewName = "ConsoleView"
            });

            // The parameter settings entry is added only when the shared device type is Type1ML.
            if (MainService.Instance.DeviceType == DeviceType.Type1ML)
            {
                menuList.Add(new()
                {
                    Code = "2",
                    Descr = "参数设置",
                    Header = "参数设置",
                    DisplaySort = 2,
                    IconKind = "Cog",
                    ViewName = "DeviceItemView"
                });
            }
            // This entry has the same DisplaySort of 2 as the settings entry. OrderBy is a stable
            // sort, so the order in which they are added decides which comes first.
            menuList.Add(new()
            {
                Code = "3",
                Descr = "错误码列表",
                Header = "错误码列表",
                DisplaySort = 2,
                IconKind = "InboxRemove",
                ViewName = "ErrorListView"
            });
            NavigationMenuList = menuList.OrderBy(x => x.DisplaySort).ToList();
            // Taken from the unsorted list, but the first entry added has the lowest sort value
            // (1), so it matches the first sorted item.
            SelectedMenu = menuList.FirstOrDefault();
            OnPropertyChanged(string.Empty);
        }

        public RelayCommand SelectedMenuCommand { get; set; }
        protected override void Register()
        {
            base.Register();
            this.SelectedMenuCommand = new RelayCommand(this.OnSelectedMenu);
        }
        /// <summary>
        /// With no selection the method only falls back to the first menu entry and sends nothing.
        /// Only a non-null selection triggers a view switch.
        /// </summary>
        private void OnSelectedMenu()
        {
            if (SelectedMenu is null)
            {
                SelectedMenu = NavigationMenuList.FirstOrDefault();
            }
            else
                WeakReferenceMessenger.Default.Send(new ShowViewMessage(SelectedMenu.ViewName) { Data = SelectedMenu }, "Hamilton5mlConsole");

        }
    }
}
