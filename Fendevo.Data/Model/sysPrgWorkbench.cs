/*
 * Maps rows of the SYS_PRGWORKBENCH table to an entity keyed by UID that records a USER_ID
 * together with FID, FINTERID and FBILLNO values, alongside audit and status fields.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Fendevo.Data.Model
{
    [Table("SYS_PRGWORKBENCH")]
    public class sysPrgWorkbench
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public sysPrgWorkbench()
        {
            // Unlike the code-number entities, both creation and modification times start as the
            // construction time, while C_USER, M_USER, USER_ID and UID stay null.
            this.C_YMD = DateTime.Now;
            this.M_YMD = DateTime.Now;
            this.FCOMPANYID = "";
            this.FDELETED = false;
            this.FSTATUS = 0;
        }
         /// <summary>
        /// UID
        /// </summary>   
        [Key]
        public string UID {get;set;}
       
        public string USER_ID {get;set;}
       
        public string FID {get;set;}
      
        public string FINTERID {get;set;}
       
        public string FBILLNO {get;set;}
       
        public DateTime? C_YMD {get;set;}
       
        public string C_USER {get;set;}
       
        public DateTime? M_YMD {get;set;}
       
        public string M_USER {get;set;}
       
        public string FCOMPANYID {get;set;}
       
        public int FSTATUS {get;set;}
       
        public bool FDELETED {get;set;}


    }
}
