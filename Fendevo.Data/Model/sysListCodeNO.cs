/*
 * Maps rows of the SYS_LISTCODENO table to an entity keyed by UID. It matches the bar-code and
 * batch-code entities except that it has no FGROUPID column.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Fendevo.Data.Model
{
    /// <summary>
    /// 序列表自动编码
    /// </summary>
    [Table("SYS_LISTCODENO")]
    public class sysListCodeNO
    {  
        /// <summary>
        /// 构造函数
        /// </summary>
        public sysListCodeNO()
        {
            // Defaults mirror those entities: empty company and user strings, status 0, not
            // deleted, and C_YMD set to the construction time.
            this.FCOMPANYID = "";
            this.M_USER = "";
            this.C_YMD = DateTime.Now;
            this.C_USER = "";
            this.FSTATUS = 0;
            this.FDELETED = false;
        }
         /// <summary>
        /// UID
        /// </summary>   
        [Key]
        public string UID {get;set;}
       
        public string FCLASSTYPEID {get;set;}
       
        public string FBILLCODE {get;set;}
       
        public int FSEQ {get;set;}
       
        public string FINTERID {get;set;}
       
        public int FSTATUS {get;set;}
       
        public bool FDELETED {get;set;}
       
        public string FCOMPANYID {get;set;}
       
        public DateTime? C_YMD {get;set;}
       
        public string C_USER {get;set;}
       
        /// <summary>
        /// Left null by the constructor, so an unmodified record carries no modification time.
        /// </summary>
        public DateTime? M_YMD {get;set;}
       
        public string M_USER {get;set;}

    }
}
