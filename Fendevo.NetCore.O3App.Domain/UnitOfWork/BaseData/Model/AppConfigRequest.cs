namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model
{
    /// <summary>
    /// App配置请求体
    /// </summary>
    public class AppConfigRequest
    {
        /// <summary>
        /// 获取或设置App类型
        /// </summary>
        public int appType { get; set; }
    }
}
