namespace Fendevo.NetCore.O3App.Domain.Models
{
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using Newtonsoft.Json;

    /// <summary>
    /// 登录请求体
    /// </summary>
    public class LoginRequest
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LoginRequest"/> class.
        /// </summary>
        public LoginRequest()
        {
            // Starts empty so ids can be added without a null check. Only UserID and DBAias carry
            // [Required]. JsonProperty binds UserID, Password and DBAias to the JSON keys userid,
            // password and dbaias. Renaming these properties leaves the wire names unchanged, but
            // clients must send keys with exactly that spelling, dbaias included.
            this.OperatorIdDic = new Dictionary<string, string>();
        }

        /// <summary>
        /// Gets or sets PDA启动人姓名
        /// </summary>
        public string UserName { get; set; }


        /// <summary>
        /// 工号
        /// </summary>
        [Required]
        [JsonProperty("userid")]
        public string UserID { get; set; }

        /// <summary>
        /// 密码
        /// </summary>
        [JsonProperty("password")]
        public string Password { get; set; }

        /// <summary>
        /// 帐套名
        /// </summary>
        [Required]
        [JsonProperty("dbaias")]
        public string DBAias { get; set; }

        /// <summary>
        /// Gets or sets PAType
        /// </summary>
        public string PAType { get; set; }

        /// <summary>
        /// Gets or sets PAID
        /// </summary>
        public string PAID { get; set; }

        /// <summary>
        /// Gets or sets errtype
        /// </summary>
        public string errtype { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether PDA登录标志
        /// </summary>
        public bool IsPDA { get; set; }

        /// <summary>
        /// Gets or sets eMAIL
        /// </summary>
        public string EMAIL { get; set; }

        /// <summary>
        /// Gets or sets extrnal account id, mostly used for ERP
        /// </summary>
        public string ERPID { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether PDA启动标志 0:可启动 1:不可启动
        /// </summary>
        public bool ISDEFAULT { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether fcardid
        /// </summary>
        public string CARDID { get; set; }

        /// <summary>
        /// Gets or sets ADUser
        /// </summary>
        public string DOMAINUSER { get; set; }

        /// <summary>
        /// Gets or sets lASTLOGINTIME
        /// </summary>
        public string LASTLOGINTIME { get; set; }

        /// <summary>
        /// Gets or sets lASTCPTIME
        /// </summary>
        public string LASTCPTIME { get; set; }

        /// <summary>
        /// Gets or sets photo.
        /// </summary>
        public byte[] PHOTO { get; set; }
        /// <summary>
        /// 是否刷脸登录成功
        /// </summary>
        public bool IsFaceLogin { get; set; }

        /// <summary>
        /// Gets or sets dictionary Ids
        /// </summary>
        public Dictionary<string, string> OperatorIdDic { get; set; }
    }
}
