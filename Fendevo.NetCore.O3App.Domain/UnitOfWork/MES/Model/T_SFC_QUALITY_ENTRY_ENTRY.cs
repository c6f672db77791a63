/*
 * Holds one test-value row of a quality inspection as settable properties, on top of whatever
 * BaseQuality supplies. The inspection item, tool unit and unit each appear as an ID, number and
 * name triple. FQCVALUE and FQCRESULT are kept as strings.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.MES.Model
{
    /// <summary>
    /// 质检检验单检验方案的测试值明细,FBODYID 指向检验方案行的 FDETAILID
    /// </summary>
    public class T_SFC_QUALITY_ENTRY_ENTRY : BaseQuality {
        public string FINTERID { get; set; }
        public string FDETAILID { get; set; }
        public string FBODYID { get; set; }
        public int FENTRYID { get; set; }
        public string FQCITEMID { get; set; }
        public string FQCITEMNUMBER { get; set; }
        public string FQCITEMNAME { get; set; }
        public string FTOOLUNITID { get; set; }
        public string FTOOLUNITNUMBER { get; set; }
        public string FTOOLUNITNAME { get; set; }
        public string FUNITID { get; set; }
        public string FUNITNUMBER { get; set; }
        public string FUNITNAME { get; set; }
        public string FQCVALUE { get; set; }
        public string FQCRESULT { get; set; }
        /// <summary>
        /// 由 FQCRESULT 得出:'2'→'1','1'→'4'
        /// </summary>
        public string FCOLOR { get; set; }
        public string UID { get; set; }
    }
}
