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

    public class PaginationEntities<T>
    {
        public IList<T> Entities { get; set; } = new List<T>();
    }
}
