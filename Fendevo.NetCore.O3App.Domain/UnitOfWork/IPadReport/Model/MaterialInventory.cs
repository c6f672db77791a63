/*
 * One material line with text identity fields, decimal quantities and two boolean flags.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.IPadReport.Model
{
    public class MaterialInventory
    {

        /// <summary>
        /// Bool, so false unless the caller sets it.
        /// </summary>
        public bool IsSystem { get; set; }
        public string FMaterialID { get; set; }
        public string FNumber { get; set; }
        public string FName { get; set; }
        public string FBatchNO { get; set; }
        public string FAuxPropID { get; set; }
        public string FAuxName { get; set; }
        /// <summary>
        /// All decimal quantities in this class default to 0 and are never checked for sign or for
        /// consistency with one another.
        /// </summary>
        public decimal FQty { get; set; }
        public string FModel { get; set; }
        public string FTypeID { get; set; }
        public string FUnitName { get; set; }
        public decimal FInQty { get; set; }
        public decimal FOutQty { get; set; }
        public decimal FDemandQty { get; set; }
        public decimal FInputQty { get; set; }
        public decimal FThisQty { get; set; }
        /// <summary>
        /// FFeedSN and FOtherSN default to false.
        /// </summary>
        public bool FFeedSN { get; set; }
        public bool FOtherSN { get; set; }
        public decimal FMarginQty { get; set; }
    }
}
