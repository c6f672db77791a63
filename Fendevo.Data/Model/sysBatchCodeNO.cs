/*
 * Maps rows of the SYS_BATCHCODENO table to an entity keyed by UID, with the same fields and
 * constructor defaults as the SYS_BARCODENO entity.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Fendevo.Data.Model
{
    /// <summary>
    /// 序列表自动编码
    /// </summary>
    [Table("SYS_BATCHCODENO")]
    public class sysBatchCodeNO
    {  
        /// <summary>
        /// 构造函数
        /// </summary>
        public sysBatchCodeNO()
        {
            // Company, user and group strings start empty rather than null, while UID,
            // FCLASSTYPEID, FBILLCODE and FINTERID are left null for the caller to set.
            this.FCOMPANYID = "";
            this.M_USER = "";
            this.C_YMD = DateTime.Now;
            this.C_USER = "";
            this.FSTATUS = 0;
            this.FDELETED = false;
            this.FGROUPID = "";
        }

         /// <summary>
        /// UID
        /// </summary> 
         [Key] 
        public string UID {get;set;}
       
        public string FCLASSTYPEID {get;set;}
       
        public string FBILLCODE {get;set;}
       
        /// <summary>
        /// FSEQ is a plain int, so a new instance holds 0 until a value is assigned.
        /// </summary>
        public int FSEQ {get;set;}
       
        public string FINTERID {get;set;}
       
        public string FGROUPID {get;set;}
       
        public int FSTATUS {get;set;}
       
        public bool FDELETED {get;set;}
       
        public string FCOMPANYID {get;set;}
       
        public DateTime? C_YMD {get;set;}
       
        public string C_USER {get;set;}
       
        public DateTime? M_YMD {get;set;}
       
        public string M_USER {get;set;}

    }
}
