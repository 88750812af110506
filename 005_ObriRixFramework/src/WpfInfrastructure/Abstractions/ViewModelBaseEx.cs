/*
 * Holds the shared core service, title and busy counter for view models. Initialize stores the
 * service before calling the Register and LoadDatas hooks, so overrides can already use
 * CoreService and Logger; before Initialize, Logger is null.
 */
using ObriRix.Contract;
using ObriRix.Entities;
using ObriRix.Logger;

namespace ObriRix.WpfInfrastructure.Abstractions
{
    /// <summary>
    /// 视图模型基类：Initialize 先注册命令(Register)，再加载数据(LoadDatas)
    /// </summary>
    public class ViewModelBaseEx : NotifierBase
    {
        protected ICoreService CoreService { get; private set; }

        public ILogger Logger => CoreService?.Logger;

        public string Title { get; set; }

        /// <summary>
        /// 进行中的调用数，大于0时界面显示 BusyContent
        /// </summary>
        public int CallCounter { get; private set; }

        public string BusyContent { get; private set; }

        public void Initialize(ICoreService coreService, string title)
        {
            CoreService = coreService;
            Title = title;
            Register();
            LoadDatas();
        }

        protected virtual void LoadDatas()
        {
        }

        protected virtual void Register()
        {
        }

        public void IncrementCallCounter(string busyContent)
        {
            // BusyContent keeps only the text of the most recent increment when calls nest.
            BusyContent = busyContent;
            CallCounter++;
            OnPropertyChanged(nameof(CallCounter));
        }

        public void DecrementCallCounter()
        {
            // The counter never drops below zero, so an extra decrement is harmless, but the
            // change notice is raised either way.
            if (CallCounter > 0) CallCounter--;
            OnPropertyChanged(nameof(CallCounter));
        }
    }
}
