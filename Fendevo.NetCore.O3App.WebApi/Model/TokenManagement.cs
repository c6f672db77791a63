namespace Fendevo.NetCore.O3App.WebApi.Model
{
    /// <summary>
    /// Token签发配置（appsettings.json 的 tokenManagement 节）
    /// </summary>
    public class TokenManagement
    {
        /// <summary>
        /// 签名密钥
        /// </summary>
        public string Secret { get; set; }

        /// <summary>
        /// 签发者
        /// </summary>
        public string Issuer { get; set; }

        /// <summary>
        /// 接收者
        /// </summary>
        public string Audience { get; set; }

        /// <summary>
        /// 有效时长（分钟）
        /// </summary>
        public int AccessExpiration { get; set; }
    }
}
