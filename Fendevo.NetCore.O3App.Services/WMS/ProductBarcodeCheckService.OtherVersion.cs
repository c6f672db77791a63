/*
 * Builds one INSERT statement per barcode check request into T_PRD_BARCODECHECK, keyed by its
 * inner, middle and outer barcodes, and hands the whole batch to the repository in a single
 * ExecuteAsync call. Any strings the repository returns are reported together in one
 * O3AppException, so the method either returns true or throws.
 */
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Repositories.WMS;


namespace Fendevo.NetCore.O3App.Services.WMS
{
    /// <summary>
    /// 产品条码校验记录表（T_PRD_BARCODECHECK） 服务接口实现。
    /// </summary>
    [MapTo(typeof(IProductBarcodeCheckService))]
    public class ProductBarcodeCheckService : ServiceBase<BaseEntity, IProductBarcodeCheckRepository>, IProductBarcodeCheckService
    {
        /// <summary>
        /// Ctor default
        /// </summary>
        /// <param name="repository"></param>
        public ProductBarcodeCheckService(IProductBarcodeCheckRepository repository) : base(repository)
        {
            Init(repository);
            // Typed reference that SubmitSave uses to run the batch.
            productBarcodeCheckRepository = repository;
        }

        private readonly IProductBarcodeCheckRepository productBarcodeCheckRepository;

        /// <summary>
        /// 保存表单
        /// </summary>
        /// <param name="input">条码校验数据列表</param>
        public async Task<bool> SubmitSave(List<ProductBarcodeCheckRequest> input)
        {
            // Each key is Inner/Middle/Outer, for example A1/B2/C3, so a repeated triple makes
            // Dictionary.Add throw ArgumentException before any SQL runs.
            Dictionary<string, string> sqls = new Dictionary<string, string>();

            // Captured once so every row in the batch gets the same C_YMD, and ToShortDateString
            // keeps only the date, formatted by the current culture.
            DateTime dateTime = DateTime.Now;
            foreach (ProductBarcodeCheckRequest barcodeGroup in input)
            {
                // UID, FINTERID and FBILLNO each get their own new GUID, and the user ID is
                // converted to a string and escaped like the barcodes.
                sqls.Add(barcodeGroup.Inner + "/" + barcodeGroup.Middle + "/" + barcodeGroup.Outer,
                    " INSERT INTO T_PRD_BARCODECHECK" +
                        $@"
                             (
                                  UID,  
                                  FINTERID,  
                                  FBILLNO,  
                                  FBARCODEINNER,  
                                  FBARCODEMIDDLE,  
                                  FBARCODEOUTER,  
                                  C_YMD,  
                                  C_USER,  
                                  FSTATUS,  
                                  FDELETED  
                             ) VALUES (
                                  '{Guid.NewGuid().ToStringEx()}',
                                  '{Guid.NewGuid().ToStringEx()}',
                                  '{Guid.NewGuid().ToStringEx()}',
                                  '{EscapeSql(barcodeGroup.Inner)}',
                                  '{EscapeSql(barcodeGroup.Middle)}',
                                  '{EscapeSql(barcodeGroup.Outer)}',
                                  '{dateTime.ToShortDateString()}',
                                  '{EscapeSql(Convert.ToString(LoginInfo.UserID))}',
                                  40,
                                  0
                             ); "

                    );
            }
            List<string> errorBarcode = await productBarcodeCheckRepository.ExecuteAsync(sqls);

            if (errorBarcode.Count > 0)
            {
                // For example, two returned entries A1/B2/C3 and D4/E5/F6 produce the message
                // 数据【A1/B2/C3】,【D4/E5/F6】保存失败。
                throw new O3AppException("数据【" + string.Join("】,【", errorBarcode) + "】保存失败。");
            }

            return true;
        }

        /// <summary>
        /// Doubles backslashes and single quotes so values sit inside the quoted SQL literals,
        /// while null stays null, which the string interpolation renders as an empty literal ''.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }


    }
}
