namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model
{
    using System;

    /// <summary>
    /// TBdAppversion
    /// </summary>
    public class TBdAppversion 
    {         
        /// <summary>
        /// fAPPTYPE
        /// </summary>
        public int Fapptype { get; set; } 
        /// <summary>
        /// fVERSIONCODE
        /// </summary>
        public string Fversioncode { get; set; } 
        /// <summary>
        /// fVERSIONUPDATEDESC
        /// </summary>
        public string Fversionupdatedesc { get; set; } 
        /// <summary>
        /// fVERSIONDOWNLOADURL
        /// </summary>
        public string Fversiondownloadurl { get; set; } 
        /// <summary>
        /// fINTERID
        /// </summary>
        public string Finterid { get; set; } 
        /// <summary>
        /// fBILLNO
        /// </summary>
        public string Fbillno { get; set; } 
        /// <summary>
        /// fGROUPID
        /// </summary>
        public string Fgroupid { get; set; } 
        /// <summary>
        /// fSTATUS
        /// </summary>
        public decimal Fstatus { get; set; } 
        /// <summary>
        /// fDELETED
        /// </summary>
        public bool Fdeleted { get; set; } 
        /// <summary>
        /// fCOMPANYID
        /// </summary>
        public string Fcompanyid { get; set; } 
        /// <summary>
        /// CYmd
        /// </summary>
        public DateTime CYmd { get; set; } 
        /// <summary>
        /// CUser
        /// </summary>
        public string CUser { get; set; } 
        /// <summary>
        /// MYmd
        /// </summary>
        public DateTime MYmd { get; set; } 
        /// <summary>
        /// MUser
        /// </summary>
        public string MUser { get; set; } 
        /// <summary>
        /// UID
        /// </summary>
        public string Uid { get; set; } 

        /// <summary>
        /// Returns the SELECT with no WHERE clause. The trailing space after the table name lets a
        /// clause be appended directly. C_YMD, C_USER, M_YMD and M_USER are aliased to CYmd, CUser,
        /// MYmd and MUser to match these property names. The other columns match by name apart from
        /// case.
        /// </summary>
        public static string GetSelectSql() =>
   @"SELECT FVERSIONCODE, FVERSIONUPDATEDESC, FVERSIONDOWNLOADURL, FAPPTYPE, FINTERID, FBILLNO, FGROUPID, FSTATUS, FDELETED, FCOMPANYID, C_YMD AS CYmd, C_USER AS CUser, M_YMD AS MYmd, M_USER AS MUser, ""UID""
                        FROM T_BD_APPVERSION ";

    }
}
