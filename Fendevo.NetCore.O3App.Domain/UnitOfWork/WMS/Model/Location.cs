using System.Collections.Generic;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model
{
    /// <summary>
    /// 仓位信息实体类

    /// </summary>
    public class LOCATION
    {
        /// <summary>
        /// 仓位
        /// </summary>
        public string FLOCATION { get; set; }

        /// <summary>
        /// 仓库ID
        /// </summary>
        public string FSTOCKID { get; set; }

        /// <summary>
        /// 仓库编码
        /// </summary>
        public string FSTOCKNUMBER { get; set; }

        /// <summary>
        /// 仓库名称
        /// </summary>
        public string FSTOCKNAME { get; set; }

        /// <summary>
        /// 仓位ID
        /// </summary>
        public string FSTOCKLOCID { get; set; }

        /// <summary>
        /// 仓位编码
        /// </summary>
        public string FSTOCKLOCNUMBER { get; set; }

        /// <summary>
        /// 仓位名称
        /// </summary>
        public string FSTOCKLOCNAME { get; set; }

        /// <summary>
        /// 是否启用仓位
        /// </summary>
        public bool FISOPENLOCATION { get; set; }

        /// <summary>
        /// 库存状态类型
        /// </summary>
        public string FSTOCKSTATUSTYPE { get; set; }

        /// <summary>
        /// 业务实体
        /// </summary>
        public string FCOMPANYID { get; set; }

        /// <summary>
        /// 源单信息
        /// </summary>
        public List<SOURCEBILLINFO> FSRCINFO { get; set; }

        /// <summary>
        /// 库存状态
        /// </summary>
        public List<IPadReport.Model.Basic> FSTOCKSTATUSALL { get; set; }


        /// <summary>
        /// 仓库库存状态内码
        /// </summary>
        public string FDEFSTOCKSTATUSID { get; set; }


        /// <summary>
        /// 仓库库存状态名称
        /// </summary>
        public string FDEFSTOCKSTATUSNAME { get; set; }


        /// <summary>
        /// 仓库收发状态内码
        /// </summary>
        public string FDEFRECEIVESTATUSID { get; set; }


        /// <summary>
        /// 仓库收发状态名称
        /// </summary>
        public string FDEFRECEIVESTATUSNAME { get; set; }

  

    }
}
