namespace Fendevo.NetCore.O3App.WebApi.Models
{
    /// <summary>
    /// 接口响应模型（无数据）
    /// </summary>
    public class BaseResponse
    {
        /// <summary>
        /// 是否成功
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// 消息
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// 状态码
        /// </summary>
        public int StatusCode { get; set; }
    }

    /// <summary>
    /// 接口响应模型（带数据）
    /// </summary>
    public class BaseResponse<T> : BaseResponse
    {
        /// <summary>
        /// 数据
        /// </summary>
        public T Data { get; set; }
    }
}
