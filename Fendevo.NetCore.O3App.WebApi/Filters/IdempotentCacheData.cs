namespace Fendevo.NetCore.O3App.WebApi.Filters
{
    /// <summary>
    /// 幂等缓存数据
    /// </summary>
    public class IdempotentCacheData
    {
        /// <summary>
        /// 幂等键（IP:ID）
        /// </summary>
        public string IdempotentKey { get; set; }

        /// <summary>
        /// 处理状态，见 ProcessStatusState
        /// </summary>
        public int ProcessStatus { get; set; }

        /// <summary>
        /// 处理成功时的响应
        /// </summary>
        public object Result { get; set; }
    }

    /// <summary>
    /// 幂等处理状态
    /// </summary>
    public enum ProcessStatusState
    {
        /// <summary>
        /// 正在处理中
        /// </summary>
        NOTSTART = 1,

        /// <summary>
        /// 已经处理完成
        /// </summary>
        SUCCESS = 2
    }
}
