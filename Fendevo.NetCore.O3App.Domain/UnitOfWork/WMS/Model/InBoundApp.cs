/*
 * Carries a batch of barcodes with a shared TranType and optional date; barcodeList starts empty,
 * so a caller can append entries at once.
 */
using System;
using System.Collections.Generic;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model
{
    public class UpBarCodeInfoDto
    {
        public string TranType { get; set; } = "";
        public DateTime? FDate { get; set; }
        public List<UpBarCodeInfo> barcodeList { get; set; } = new List<UpBarCodeInfo>();
    }
    /// <summary>
    /// Every string field defaults to "" rather than null, while FSTOCKSTATUS defaults to 0.
    /// </summary>
    public class UpBarCodeInfo
    {
        public string FBARCODE { get; set; } = "";
        public string FSTOCKID { get; set; } = "";
        public string FSTOCKLOCID { get; set; } = "";
        public string FCOMPANYID { get; set; } = "";
        public string FKEEPERTYPEID { get; set; } = "";
        public string FKEEPERID { get; set; } = "";
        public string FOWNERTYPEID { get; set; } = "";
        public string FOWNERID { get; set; } = "";
        public string FSTOCKSTATUSID { get; set; } = "";
        public int FSTOCKSTATUS { get; set; }
    }

}
