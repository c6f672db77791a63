using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices
{
    /// <summary>
    /// 仓管-APP质量检验
    /// </summary>
    public interface ISTKAPPINSPECTService : IService<BaseEntity>
    {
        /// <summary>
        /// 获取BD信息
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        Task<List<GetBDInformation>> GetBDInformation(GetBDInformationParameter SData);

        /// <summary>
        /// 获取AQL
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        Task<object> GetAQL(getAQL SData);

        /// <summary>
        /// 获取检验项目
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        Task<DataTable> GetTestItems(GetTestItems SData);

        /// <summary>
        /// 获取ACRE
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        Task<FSampleQtyACRE> GetACRE(GetACRE SData);

        /// <summary>
        /// 检验项目是否合格
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        Task<bool> ValueIsQualified(ValueIsQualified SData);

        /// <summary>
        /// 待检清单
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        Task<DataTable> InStockInspectionList(InStockInspectionListRequest SData);

        /// <summary>
        /// 获取扫码判定检验项目信息
        /// </summary>
        /// <returns></returns>
        Task<List<InspectionItemsDetails>> InspectionItems(InspectionItems SData);

        /// <summary>
        /// 扫码判定接口
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        Task<bool> TestBarcode(TestBarcode SData);

        /// <summary>
        /// 扫码判定提交
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        Task<string> InspectionItemsSubmit(InspectionItemsSubmit SData);


        /// <summary>
        /// app检验单据提交
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        Task<string> SubmitSTKAPPInspect(StkAppInspectSubmitRequest request);

        /// <summary>
        /// 上传钉钉云图片
        /// </summary>
        /// <param name="SData"></param>
        /// <returns></returns>
        Task<string> UploadTestFile(UploadTestFile SData);
    }
}
