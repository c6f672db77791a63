using System.Collections.Generic;
using System.Data;
using Microsoft.AspNetCore.Http;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model
{
    /// <summary>
    /// 获取基础资料列表参数
    /// </summary>
    public class GetBDInformationParameter
    {
        /// <summary>
        /// 基本资料类型(1=检验工具)
        /// </summary>
        public string fType { get; set; }
        public string fGroupID { get; set; }
    }

    /// <summary>
    /// 基础资料(检验工具)
    /// </summary>
    public class GetBDInformation
    {
        public string FINTERID { get; set; }
        public string FNUMBER { get; set; }
        public string FNAME { get; set; }
    }

    /// <summary>
    /// 获取AQL参数
    /// </summary>
    public class getAQL
    {
        /// <summary>
        /// 检验水平
        /// </summary>
        public string fType { get; set; }
    }

    /// <summary>
    /// 获取检验项目参数
    /// </summary>
    public class GetTestItems
    {
        /// <summary>
        /// 送检数量
        /// </summary>
        public string FMQTY { get; set; }
        public string orgID { get; set; }
        /// <summary>
        /// 检验单内码
        /// </summary>
        public string FINTERID { get; set; }
    }

    /// <summary>
    /// 获取ACRE参数
    /// </summary>
    public class GetACRE
    {
        /// <summary>
        /// 送检数量
        /// </summary>
        public string FMQTY { get; set; }
        /// <summary>
        /// 检验水平
        /// </summary>
        public string FQCLEV { get; set; }
        public string FAQL { get; set; }
    }

    /// <summary>
    /// 抽样数量,AC,RE
    /// </summary>
    public class FSampleQtyACRE
    {
        public decimal FSAMPLEQTY { get; set; }
        public decimal FAC { get; set; }
        public decimal FRE { get; set; }
    }

    /// <summary>
    /// 检验规则值:抽测数,合格判定值,不合格判定值
    /// </summary>
    public class InspectionRuleValueModel
    {
        public int SampleSize { get; set; }
        public int AC { get; set; }
        public int RE { get; set; }
    }

    /// <summary>
    /// 判断合格值参数
    /// </summary>
    public class ValueIsQualified
    {
        /// <summary>
        /// 检验标准
        /// </summary>
        public string FQCSTD { get; set; }
        /// <summary>
        /// 测试值
        /// </summary>
        public string TestValue { get; set; }
        /// <summary>
        /// 检验标准单位
        /// </summary>
        public string FUNITID { get; set; }
        /// <summary>
        /// 检验仪器单位
        /// </summary>
        public string FTOOLUNITID { get; set; }
        /// <summary>
        /// 检验单内码
        /// </summary>
        public string FINTERID { get; set; }
    }

    /// <summary>
    /// 检验单列表参数
    /// </summary>
    public class InStockInspectionListRequest
    {
        /// <summary>
        /// 检验单类型
        /// </summary>
        public string fType { get; set; }
        public string orgID { get; set; }
        public string fNO { get; set; }
        /// <summary>
        /// 页码
        /// </summary>
        public string PageNumber { get; set; }
        /// <summary>
        /// 每页显示数量
        /// </summary>
        public string BarNumber { get; set; }
    }

    /// <summary>
    /// 检验项记录参数
    /// </summary>
    public class InspectionItems
    {
        /// <summary>
        /// 检验单内码
        /// </summary>
        public string finterID { get; set; }
        public string orgID { get; set; }
    }

    /// <summary>
    /// 检验单信息
    /// </summary>
    public class InspectionItemsDetails
    {
        public string FINTERID { get; set; }
        public string FQCSTATE { get; set; }
        public string FQCRESULT { get; set; }
        public string FBILLNO { get; set; }
        public string FAUXPROPNAME { get; set; }
        public string FAUXPROPID { get; set; }
        public string FSTATUS { get; set; }
        public string FMATERIALID { get; set; }
        public string FMATERNUMBER { get; set; }
        public string FMQTY { get; set; }
        public string C_YMD { get; set; }
        public string FMATERNAME { get; set; }
        public string FSPECIFICATION { get; set; }
        public string FGODBADQTY { get; set; }
        public string FSCRAPQTY { get; set; }
        public string FFILENO { get; set; }
        public string FFILEAUXPROPID { get; set; }
        public string FFILEAUXPROPNAME { get; set; }
        public string FDRAWNO { get; set; }
        public string FDRAWAUXPROPID { get; set; }
        public string FDRAWAUXPROPNAME { get; set; }
        /// <summary>
        /// 当前用户能否修改
        /// </summary>
        public bool FISMODIFY { get; set; }
        /// <summary>
        /// 版本列表
        /// </summary>
        public DataTable EDITIONLIST { get; set; }
        /// <summary>
        /// 检验项目明细
        /// </summary>
        public DataTable Body1 { get; set; }
        /// <summary>
        /// 标准文件
        /// </summary>
        public DataTable Body2 { get; set; }
        /// <summary>
        /// 条码明细
        /// </summary>
        public DataTable Body3 { get; set; }
        /// <summary>
        /// 测试文件
        /// </summary>
        public DataTable Body4 { get; set; }
    }

    /// <summary>
    /// 扫码判定参数
    /// </summary>
    public class TestBarcode
    {
        public string FINTERID { get; set; }
        public string FBARCODE { get; set; }
        public string orgID { get; set; }
    }

    /// <summary>
    /// 检验单提交
    /// </summary>
    public class InspectionItemsSubmit
    {
        public string FINTERID { get; set; }
        public string orgID { get; set; }
        /// <summary>
        /// 10=暂存;20=提交
        /// </summary>
        public string FSTATUS { get; set; }
        public string FFILENO { get; set; }
        public string FFILEAUXPROPID { get; set; }
        public string FDRAWNO { get; set; }
        public string FDRAWAUXPROPID { get; set; }
        /// <summary>
        /// 删除的检验项目行
        /// </summary>
        public List<Dictionary<string, object>> deletedItem { get; set; }
        /// <summary>
        /// 检验项目明细
        /// </summary>
        public List<Dictionary<string, object>> repair { get; set; }
        /// <summary>
        /// 条码明细
        /// </summary>
        public List<Dictionary<string, object>> scarpNum { get; set; }
    }

    /// <summary>
    /// 微信库检提交
    /// </summary>
    public class StkAppInspectSubmitRequest
    {
        public string OrgId { get; set; }
        public string DepId { get; set; }
        /// <summary>
        /// 请检原因
        /// </summary>
        public int Reason { get; set; }
        public List<BarCodeMsg> BarcodeList { get; set; }
    }

    /// <summary>
    /// 上传测试文件
    /// </summary>
    public class UploadTestFile
    {
        public IFormFile file { get; set; }
        /// <summary>
        /// 检验单内码
        /// </summary>
        public string FINTERID { get; set; }
    }
}
