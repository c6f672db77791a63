namespace Fendevo.NetCore.O3App.Domain.Models
{
    using System.Collections.Generic;

    /// <summary>
    /// 分页查询结果。
    /// </summary>
    /// <typeparam name="T">Item type.</typeparam>
    public class PageResult<T> : List<T>
    {
        /// <summary>
        /// 总条数。
        /// </summary>
        public int TotalCount { get; set; }
    }
}
