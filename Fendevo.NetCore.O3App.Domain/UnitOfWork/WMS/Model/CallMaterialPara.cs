/*
 * Groups three shapes: a filter parameter object, a bill head that owns a list of entry lines, and
 * a submit head whose entries each hold a list of barcodes. The read-side head starts with an
 * empty entry list, while the submit-side lists stay null until assigned, so code moving between
 * the two must create those lists itself.
 */
using System;
using System.Collections.Generic;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model
{
    /// <summary>
    /// String filters default to "" rather than null, so a caller setting only BillNo still passes
    /// "" for MoBillNo and WorkShop; CompanyId has no default and stays null, type defaults to 0
    /// and IsSend to false.
    /// </summary>
    public class GetCallMaterialBillInfoPara
    {
        public string CompanyId { get; set; }
        public int type { get; set; }
        public string BillNo { get; set; } = "";
        public string MoBillNo { get; set; } = "";
        public string WorkShop { get; set; } = "";
        public bool IsSend { get; set; } = false;
    }
    public class CallMaterialBillHeadInfo
    {
        /// <summary>
        /// Starts Entries as an empty list so lines can be added right after construction without a
        /// null check; the public setter can still replace it.
        /// </summary>
        public CallMaterialBillHeadInfo()
        {
            Entries = new List<CallMaterialBillEntryInfo>();
        }
        public string FBILLTYPEID { get; set; }
        public string FBILLTYPENAME { get; set; }
        public string FINTERID { get; set; }
        public string FBILLNO { get; set; }
        public string FWORKSHOPID { get; set; }
        public string FMOID { get; set; }
        public string FMOBILLNO { get; set; }
        public string FMOENTRYID { get; set; }
        public int FMOENTRYSEQ { get; set; }
        public string FWORKRESOURCEID { get; set; }
        public string FCOMPANYID { get; set; }
        public string FPROCESSID { get; set; }
        public string FCODE { get; set; }
        public int FRESPONSE { get; set; }
        public string FPLANTASKID { get; set; }
        public string FCARRIER { get; set; }
        /// <summary>
        /// These three times are nullable, so each can be left empty rather than defaulting to
        /// DateTime.MinValue.
        /// </summary>
        public DateTime? FRESPONSETIME { get; set; }
        public DateTime? FSERVICETIME { get; set; }
        public DateTime? FCLOSETIME { get; set; }
        public bool FISISSUE { get; set; }
        public string FWORKSHOPNAME { get; set; }
        public string FWORKRESOURCENAME { get; set; }
        public List<CallMaterialBillEntryInfo> Entries { get; set; }
    }
    /// <summary>
    /// Quantities come in pairs for the bill unit and the base unit (FQTY/FBASEUNITQTY,
    /// FHANGQTY/FHANGBASEQTY, FPICKEDQTY/FPICKEDBASEQTY), all decimals defaulting to 0; nothing
    /// here converts one to the other, so whoever fills an entry must set both consistently.
    /// </summary>
    public class CallMaterialBillEntryInfo
    {
        public string FINTERID { get; set; }
        public string FDETAILID { get; set; }
        public int FENTRYID { get; set; }
        public string FMATERIALID { get; set; }
        public string FMATERIALNUMBER { get; set; }
        public string FMATERIALNAME { get; set; }
        public string FSPECIFICATION { get; set; }
        public string FAUXPROPID { get; set; }
        public string FAUXPROPNAME { get; set; }
        public string FLOT { get; set; }
        public decimal FQTY { get; set; }
        public string FUNITID { get; set; }
        public string FUNITNUMBER { get; set; }
        public string FUNITNAME { get; set; }
        public decimal FBASEUNITQTY { get; set; }
        public string FBASEUNITID { get; set; }
        public string FBASEUNITNUMBER { get; set; }
        public string FBASEUNITNAME { get; set; }
        public decimal FHANGQTY { get; set; }
        public decimal FHANGBASEQTY { get; set; }
        public DateTime? FUSEDATE { get; set; }
        public bool FISURGENT { get; set; }
        public string FPPBOMID { get; set; }
        public string FPPBOMBILLNO { get; set; }
        public string FPPBOMENTRYID { get; set; }
        public int FPPBOMENTRYSEQ { get; set; }
        public decimal FPICKEDQTY { get; set; }
        public decimal FPICKEDBASEQTY { get; set; }
    }
    /// <summary>
    /// Unlike CallMaterialBillHeadInfo, Entries has no initializer and is null until assigned.
    /// </summary>
    public class CallMaterialSubmitHead
    {
        public string CallBillId { get; set; }
        public string CallBillNo { get; set; }
        public string CompanyId { get; set; }
        public List<CallMaterialSubmitEntry> Entries { get; set; }
    }

    /// <summary>
    /// Barcodes is likewise null until assigned, and CallBillEntrySeq is a plain int defaulting to
    /// 0.
    /// </summary>
    public class CallMaterialSubmitEntry
    {
        public string CallBillDetailId { get; set; }
        public int CallBillEntrySeq { get; set; }
        public List<CallMaterialBarcodeInfo> Barcodes { get; set; }
    }
}
