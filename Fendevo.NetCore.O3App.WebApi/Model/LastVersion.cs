namespace Fendevo.NetCore.O3App.WebApi.Model
{
    /// <summary>
    /// App 最新版本信息
    /// </summary>
    public class LastVersion
    {
        /// <summary>
        /// 版本号
        /// </summary>
        public string version { get; set; }

        /// <summary>
        /// iOS 下载地址
        /// </summary>
        public string downloadIOSUrl { get; set; }

        /// <summary>
        /// 安卓下载地址
        /// </summary>
        public string downloadAndroidUrl { get; set; }
    }
}
