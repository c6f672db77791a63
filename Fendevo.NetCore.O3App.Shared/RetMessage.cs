using System.Collections.Generic;

namespace Fendevo.NetCore.O3App.Shared
{
    /// <summary>
    /// 通用返回消息：Status 1 成功、0 失败，Message 为提示信息，Data 为返回数据（键 "data"）
    /// </summary>
    public class RetMessage
    {
        public int Status { get; set; }

        public string Message { get; set; }

        public Dictionary<string, object> Data { get; set; }
    }
}
