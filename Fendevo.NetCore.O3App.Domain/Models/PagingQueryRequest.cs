namespace Fendevo.NetCore.O3App.Domain.Models
{
    /// <summary>
    /// 分页查询请求。
    /// </summary>
    public abstract class PagingQueryRequest
    {
        /// <summary>
        /// 开始位置。
        /// </summary>
        public int? Start { get; set; }

        /// <summary>
        /// 结果条数。
        /// </summary>
        public int? Length { get; set; }
    }
}
