namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model
{
    using System;

    /// <summary>
    /// 用户消息
    /// </summary>
    public class UserMessages
    {
        /// <summary>
        /// 内部码GUID类型
        /// </summary>
        public string FINTERID { get; set; }

        /// <summary>
        /// 主题
        /// </summary>
        public string FTITLE { get; set; }


        /// <summary>
        /// 消息内容
        /// </summary>
        public string FINFO { get; set; }

        /// <summary>
        /// 发送人
        /// </summary>
        public string FFROMUSER { get; set; }

        /// <summary>
        /// 发送时间
        /// </summary>
        public DateTime FDATETIME { get; set; }

        /// <summary>
        /// 是否已读
        /// </summary>
        public bool FISREAD { get; set; }
    }

    
    /// <summary>
    /// 返回获取用户消息未阅读数目Dto
    /// </summary>
    public class GetAllUserMessageUnReadCountDto
    { 
        /// <summary>
        /// 总量
        /// </summary>
        public int NUM { get; set; }
    }
    
}
