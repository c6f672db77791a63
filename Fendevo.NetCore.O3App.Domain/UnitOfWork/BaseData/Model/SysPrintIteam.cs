namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model
{
    using Fendevo.NetCore.O3App.Domain.Interface;

    /// <summary>
    /// 打印项
    /// </summary>
    public class SysPrintIteam
    {
        /// <summary>
        /// 组织
        /// </summary>
        public string OrgID { get; set; }

        /// <summary>
        /// 数据包名称
        /// </summary>
        public string PrgKey { get; set; }

        /// <summary>
        /// 是否进行MAC校验
        /// </summary>
        public bool IsUsedMac { get; set; }

        /// <summary>
        /// PDAMac
        /// </summary>
        public string PhoneMAC { get; set; }

    }

    /// <summary>
    /// 打印机数据
    /// </summary>
    public class SysPrintData
    {
        /// <summary>
        /// 打印机IP
        /// </summary>
        public string FIPIF { get; set; }

        /// <summary>
        /// 端口号
        /// </summary>
        public string FPORTNUMBER { get; set; }

        /// <summary>
        /// 打印机名称
        /// </summary>
        public string FPRINTNAME { get; set; }

        /// <summary>
        /// 打印机型号
        /// </summary>
        public string FMOULD { get; set; }

    }
}
