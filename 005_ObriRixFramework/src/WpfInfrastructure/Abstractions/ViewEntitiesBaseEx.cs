/*
 * Gives list view models a PaginationEntities holder and requires subclasses to supply a row
 * filter. Only assigning a whole new list to Entities notifies bindings; adding to or removing
 * from the current list raises nothing here.
 */
using ObriRix.Entities;

namespace ObriRix.WpfInfrastructure.Abstractions
{
    /// <summary>
    /// 实体列表视图模型基类
    /// </summary>
    public abstract class ViewEntitiesBaseEx<T> : ViewModelBaseEx
    {
        public PaginationEntities<T> PaginationEntities { get; } = new PaginationEntities<T>();

        /// <summary>
        /// 实体筛选条件，null 表示不筛选
        /// </summary>
        protected abstract Func<T, bool> SelectFunc { get; }
    }

    /// <summary>
    /// 实体列表，设置 Entities 时通知绑定
    /// </summary>
    public class PaginationEntities<T> : NotifierBase
    {
        private IList<T> _entities = new List<T>();

        public IList<T> Entities
        {
            get => _entities;
            set
            {
                _entities = value;
                OnPropertyChanged(nameof(Entities));
            }
        }
    }
}
