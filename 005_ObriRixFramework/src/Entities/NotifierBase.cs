/*
 * Raises PropertyChanged for a named property on behalf of derived classes.
 */
using System.ComponentModel;

namespace ObriRix.Entities
{
    /// <summary>
    /// 属性变更通知基类
    /// </summary>
    public class NotifierBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            // Nothing is raised when no handler is subscribed, and the name is passed through as
            // given.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
