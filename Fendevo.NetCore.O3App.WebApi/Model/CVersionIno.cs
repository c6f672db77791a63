namespace Fendevo.NetCore.O3App.WebApi.Model
{
    /// <summary>
    /// App 当前版本信息
    /// </summary>
    public class CVersionIno
    {
        /// <summary>
        /// 版本号
        /// </summary>
        public string version { get; set; }
    }
}
