/*
 * Source-bill type settings: a BOS_SELBILL header with many boolean switches and a list of
 * BOS_SELBILLENTRY rows. Each row pairs a source id, number and name with a destination id, number
 * and name, and adds a default flag. TRAN_INFO is a separate code-and-name pair for transaction
 * types.
 */
using System.Collections.Generic;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model
{
    // 领料单源单类型
    public class BOS_SELBILL : Interface.BaseEntity
    {
        public BOS_SELBILL()
        {
            // The list starts empty rather than null, so callers can add or iterate at once,
            // though the setter can still replace it with null.
            FSELBILLENTRY = new List<BOS_SELBILLENTRY>();
        }
        public string FNAME { get; set; }

        public string FNUMBER { get; set; }

        public string FSRCFORMID { get; set; }

        public string FSRCNAME { get; set; }

        public string FTRANTYPE { get; set; }

        public string FTRANTYPENAME { get; set; }


        public bool FISCONTROLQTY { get; set; }

        public bool FCANSYNERP { get; set; }

        public bool FISOPENSOURCE { get; set; }

        public bool FDEFAULT { get; set; }

        public bool FCHECK { get; set; }


        public string FKIND { get; set; }

        public bool FISWHOLEOUT { get; set; }

        public bool FISDEFAULTSTOCK { get; set; }

        public bool FISCHECKLOT { get; set; }

        public bool FISCHECKAUX { get; set; }

        public bool FISCHECKKFDATE { get; set; }

        public bool FISREFRESHSRCDATA { get; set; }

        public bool FISUSECODERULE { get; set; }

        public bool FCHECKERPSTOCK { get; set; }


        public List<BOS_SELBILLENTRY> FSELBILLENTRY { get; set; }


        public string FINTERID { get; set; }

        public string FCOMPANYID { get; set; }

        public string UID { get; set; }


    }

    public class BOS_SELBILLENTRY
    {
        public string FINTERID { get; set; }

        public string FSOURCEID { get; set; }

        public string FDESTID { get; set; }

        /// <summary>
        /// This flag belongs to each entry row and is independent of the header's own FDEFAULT.
        /// </summary>
        public bool FDEFAULT { get; set; }

        public string FSOURCENUMBER { get; set; }

        public string FSOURCENAME { get; set; }

        public string FDESTNUMBER { get; set; }

        public string FDESTNAME { get; set; }

    }

    // 通用单据类型
    public class TRAN_INFO 
    {
        public string FTRANTYPE { get; set; }

        public string FTRANTYPENAME { get; set; }

    }
}
