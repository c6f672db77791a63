namespace Fendevo.NetCore.O3App.Domain
{
    using System.ComponentModel;

    /// <summary>
    /// 状态码
    /// </summary>
    public enum StatusCodes
    {
        // ReSharper disable InconsistentNaming
        #region Summary

        /// <summary>
        /// 200 状态码的成功信息
        /// </summary>
        [Description("成功")]
        OK = 200,
        
        /// <summary>
        /// 状态码400
        /// </summary>
        [Description("无效输入参数")]
        InvalidInputs = 400,

        /// <summary>
        /// The status code 500
        /// </summary>
        [Description("内部服务错误")]
        InternalServerError = 500,

        #endregion Summary

        // ReSharper restore InconsistentNaming
    }
}
