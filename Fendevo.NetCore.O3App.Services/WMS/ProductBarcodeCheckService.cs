/*
 * Records product barcode check entries by turning each inner/middle/outer barcode triple into its
 * own INSERT statement. The statements are keyed by their triple and handed to the repository in
 * one batch. Any keys the repository reports back make the whole call fail with an O3AppException.
 * Otherwise it returns true.
 */
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    [MapTo(typeof(IProductBarcodeCheckService), ServiceLifetime.Transient)]
    public class ProductBarcodeCheckService : ServiceBase<Domain.Interface.BaseEntity, IProductBarcodeCheckRepository>, IProductBarcodeCheckService
    {
        /// <summary>
        /// The repository is the same instance passed to the base constructor; it is kept here so
        /// it can be called as IProductBarcodeCheckRepository.
        /// </summary>
        private readonly IProductBarcodeCheckRepository productBarcodeCheckRepository;

        public ProductBarcodeCheckService(IProductBarcodeCheckRepository repository)
            : base(repository)
        {
            Init(repository);
            productBarcodeCheckRepository = repository;
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException when two items share the same Inner/Middle/Outer
        /// triple. An empty list still reaches the repository, as an empty dictionary.
        /// </summary>
        public async Task<bool> SubmitSave(List<ProductBarcodeCheckRequest> input)
        {
            Dictionary<string, string> parameter = new Dictionary<string, string>();
            // The time is read once, so every row in one call gets the same C_YMD.
            // ToShortDateString formats it in the current culture.
            DateTime dateTime = DateTime.Now;

            foreach (ProductBarcodeCheckRequest item in input)
            {
                // UID, FINTERID and FBILLNO each get a separate new Guid, so they differ from one
                // another even within a row. A null barcode passes through EscapeSql as null and
                // is concatenated as an empty string, giving ''.
                parameter.Add($"{item.Inner}/{item.Middle}/{item.Outer}", @" INSERT INTO T_PRD_BARCODECHECK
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
                                  '" + Guid.NewGuid().ToStringEx() + @"',
                                  '" + Guid.NewGuid().ToStringEx() + @"',
                                  '" + Guid.NewGuid().ToStringEx() + @"',
                                  '" + EscapeSql(item.Inner) + @"',
                                  '" + EscapeSql(item.Middle) + @"',
                                  '" + EscapeSql(item.Outer) + @"',
                                  '" + dateTime.ToShortDateString() + @"',
                                  '" + LoginInfo.UserID + @"',
                                  40,
                                  0
                             ); ");
            }


            // The repository returns a list of strings that failed to save; an empty list means
            // every statement succeeded.
            List<string> errorSN = await productBarcodeCheckRepository.ExecuteAsync(parameter);

            if (errorSN.Count > 0)
            {
                // Each returned string is wrapped in 【】. For example, "a" and "b" give
                // 数据【a】,【b】保存失败。
                throw new O3AppException("数据【" + string.Join("】,【", errorSN) + "】保存失败。");
            }

            return true;
        }

        private static string EscapeSql(string value)
        {
            // Backslashes are doubled before quotes, so O'B\x becomes O''B\\x. Null stays null.
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }
    }
}
