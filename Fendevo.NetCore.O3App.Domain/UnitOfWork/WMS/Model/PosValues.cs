namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model
{
    /// <summary>
    /// Every member starts non-null, with strings empty and IsHave false, so an unfilled instance
    /// reads as a bin that does not exist.
    /// </summary>
    public class POSITIONVALUES  
    {
        /// <summary>
        /// 仓位内码
        /// </summary>
        public string FINTERID { get; set; } = string.Empty;

        /// <summary>
        /// 仓位
        /// </summary>
        public string FNUMBER { get; set; } = string.Empty;

        /// <summary>
        /// 仓位描述
        /// </summary>
        public string FNAME { get; set; } = string.Empty;

        /// <summary>
        /// 仓库编码

        /// </summary>
        public string FFLEXNUMBER { get; set; } = string.Empty;

        /// <summary>
        /// 是否存在
        /// </summary>
        public bool IsHave { get; set; } = false;
    }

    /// <summary>
    /// Per the member comments, FINTERID holds the barcode and FNUMBER the box barcode. All three
    /// start as empty strings.
    /// </summary>
    public class POSITIONENTRY
    {

        /// <summary>
        /// 源单ID
        /// </summary>
        public string FDETAILID { get; set; } = string.Empty;

        /// <summary>
        /// 条码
        /// </summary>
        public string FINTERID { get; set; } = string.Empty;

        /// <summary>
        /// 箱条码

        /// </summary>
        public string FNUMBER { get; set; } = string.Empty;

    }
}
