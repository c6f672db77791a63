using System.Collections.Generic;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model
{
    using System;

    /// <summary>
    /// 个人消息
    /// </summary>
    public class PersonalMessage
    {
        /// <summary>
        /// 事项编号
        /// </summary>
        public string FNUMBER { get; set; }

        /// <summary>
        /// 事项标题
        /// </summary>
        public string FNAME { get; set; }

        /// <summary>
        /// 事项内容
        /// </summary>
        public string FCONTENT { get; set; }

        /// <summary>
        /// 事项状态
        /// </summary>
        public string FINFOSTATUS { get; set; }

        /// <summary>
        /// 接收人名称
        /// </summary>
        public string FRECEIVERNAME { get; set; }

        /// <summary>
        /// 创建日期
        /// </summary>
        public DateTime? C_YMD { get; set; }

        /// <summary>
        /// 消息类型
        /// </summary>
        public string FMESSAGETYPE { get; set; }
    }

    /// <summary>
    /// SumCount is the total across all pages, so it can exceed Data.Count. Data is not initialized
    /// and stays null until assigned.
    /// </summary>
    public class GetPersonalMessage
    {
        /// <summary>
        /// 总计
        /// </summary>
        public int SumCount { get; set; }

        /// <summary>
        /// 数据
        /// </summary>
        public List<PersonalMessage> Data { get; set; }
    }

    /// <summary>
    /// The list is not initialized and stays null until set. Type is a plain int, and no range is
    /// checked here.
    /// </summary>
    public class UpdatePersonalMeaasge
    {
        /// <summary>
        /// 消息编号列表
        /// </summary>
        public List<string> MeaasgeNoList { get; set; }

        /// <summary>
        /// 类型
        /// </summary>
        public int Type { get; set; }
    }
}
