namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model
{
    /// <summary>
    /// 通知查询请求体
    /// </summary>
    public class GetNotice
    {
        /// <summary>
        /// 消息类型 0-系统消息 1-安灯消息
        /// </summary>
        public string basicType { get; set; }
        /// <summary>
        /// 每页条数
        /// </summary>
        public string pageSize { get; set; }
        /// <summary>
        /// 页码
        /// </summary>
        public string pageIndex { get; set; }

        /// <summary>
        /// userid
        /// </summary>
        public string UID { get; set; }
    }
}
