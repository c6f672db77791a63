/*
 * Holds nine string identifiers and one boolean flag for a single record, with no behaviour of its
 * own.
 */
namespace Fendevo.NetCore.O3App.Repositories.WMS
{
    public class TBarStatus
    {
        /// <summary>
        /// Each string property starts as an empty string, so a newly created instance has no null
        /// strings until one is assigned.
        /// </summary>
        public string FSTOCKID { get; set; } = "";
        public string FSTOCKLOCID { get; set; } = "";
        public string FSTOCKSTATUSID { get; set; } = "";
        public string FMATERIALID { get; set; } = "";
        public string FCOMPANYID { get; set; } = "";
        public string FKEEPERID { get; set; } = "";
        public string FKEEPERTYPEID { get; set; } = "";
        public string FOWNERID { get; set; } = "";
        public string FOWNERTYPEID { get; set; } = "";
        public bool FISBOX { get; set; } = false;
    }
}
