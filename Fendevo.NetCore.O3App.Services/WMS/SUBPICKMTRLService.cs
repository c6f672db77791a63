/*
 * Checks outsourced material issue and outsourced material return submissions and forwards them to
 * the subcontract material repository. The two methods differ only in the fixed transaction type,
 * 'SUB_PICKMTRL' or 'SUB_RETURNMTRL', and in the repository method they call. Each returns a
 * Failure RetMessage when the barcode list is null or empty, or when no flow configuration exists
 * for the organization and that type. Otherwise it writes the type onto the request and returns
 * the repository's RetMessage.
 */
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Repositories;
using Fendevo.NetCore.O3App.Repositories.WMS;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Services;


namespace Fendevo.NetCore.O3App.Services.WMS
{
    /// <summary>
    /// 委外领料业务
    /// </summary>
    [MapTo(typeof(ISUBPICKMTRLService), ServiceLifetime.Transient)]
    public class SUBPICKMTRLService : ServiceBase<BaseEntity, ISUBPICKMTRLRepository>, ISUBPICKMTRLService
    {
        /// <summary>
        /// Supplies the per-organization flow configuration both methods need before calling the
        /// main repository.
        /// </summary>
        private readonly ISelBillRepository _selBillRepository;
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="repository">仓储</param>
        public SUBPICKMTRLService(ISUBPICKMTRLRepository repository, ISelBillRepository selBillRepository) : base(repository)
        {
            Init(repository);
            Init(selBillRepository);

            _selBillRepository = selBillRepository;
        }

        /// <summary>
        /// 委外领料单
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<RetMessage> SUBPICKMTRL(InputBarCode<BD_BARCODERS2> request)
        {
            // Empty input is answered with a Failure message rather than an exception; a null
            // request itself throws when barcodeList is read.
            if (request.barcodeList == null || request.barcodeList.Count <= 0)
            {
                return new RetMessage() { Status = RetStatus.Failure, Message = "提交信息为空" };
            }

            // The transaction type is both the configuration lookup key and the value written onto
            // the request.
            string tranType = "SUB_PICKMTRL";
            List<BOS_SELBILL> selBillList = await _selBillRepository.QuerySelBill(request.orgID, tranType);
            if (selBillList == null || selBillList.Count <= 0)
            {
                return new RetMessage() { Status = RetStatus.Failure, Message = "委外领料对应的出入库流程信息未找到" };
            }

            // Set only after both checks pass, so a rejected request is returned unmodified.
            request.TranType = tranType;
            return await repository.SUBPICKMTRL(request, selBillList);
        }

        /// <summary>
        /// 委外退料单
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<RetMessage> SUBRETURNMTRL(InputBarCode<BD_BARCODERS2> request)
        {
            // Same checks, in the same order, as SUBPICKMTRL; only the type and the repository
            // call differ.
            if (request.barcodeList == null || request.barcodeList.Count <= 0)
            {
                return new RetMessage() { Status = RetStatus.Failure, Message = "提交信息为空" };
            }

            string tranType = "SUB_RETURNMTRL";
            List<BOS_SELBILL> selBillList = await _selBillRepository.QuerySelBill(request.orgID, tranType);
            if (selBillList == null || selBillList.Count <= 0)
            {
                return new RetMessage() { Status = RetStatus.Failure, Message = "委外退料对应的出入库流程信息未找到" };
            }

            request.TranType = tranType;
            return await repository.SUBRETURNMTRL(request, selBillList);
        }
    }
}
