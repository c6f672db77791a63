/*
 * Validates miscellaneous receipt and miscellaneous issue submissions before passing them to their
 * repository. Both methods run the same guard sequence on a list of BD_BARCODERS2 barcodes: the
 * list must be non-empty, and the selection-bill repository must return flow records for the
 * request's organisation under the method's transaction code. On success the code is copied into
 * request.TranType, and the request goes with the records to the matching repository method, whose
 * RetMessage is returned as is. Either failed guard returns a Failure message and leaves the
 * request untouched.
 */
using MySql.Data.MySqlClient;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Shared;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Fendevo.Data;
using Fendevo.NetCore.O3App.Domain.Interface;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    [MapTo(typeof(IMisInStockService), ServiceLifetime.Transient)]
    public class MisInStockService : ServiceBase<BaseEntity, IMisInStockRepository>, IMisInStockService
    {
        /// <summary>
        /// Kept separately because the base class is typed to IMisInStockRepository only; its sole
        /// use here is QuerySelBill.
        /// </summary>
        private readonly ISelBillRepository _selBillRepository;
        public MisInStockService(IMisInStockRepository repository, ISelBillRepository selBillRepository) : base(repository) {
            Init(repository);
            Init(selBillRepository);
            _selBillRepository = selBillRepository;
            }

        /// <summary>
        /// 其他入库提交
        /// </summary>
        /// <param name="request">
        /// 入库日期：InDate ; 物料条码集合：List<BD_BARCODERS2>
        /// </param>
        /// <returns></returns>
        public async Task<RetMessage> MisInStockSubmit(InputBarCode<BD_BARCODERS2> request)
        {
            // A null list and a zero-count list are both rejected with the same "submission empty"
            // message; a null request throws here instead.
            if (request.barcodeList == null || request.barcodeList.Count <= 0)
            {
                return new RetMessage
                {
                    Status = RetStatus.Failure,
                    Message = "提交信息为空"
                };
            }
            // One code drives both the flow-record lookup and the value stamped onto the request,
            // so changing it changes which records are found.
            var TranType = "STK_MISCELLANEOUS";
            var selBillList = await _selBillRepository.QuerySelBill(request.orgID, TranType);
            if (selBillList == null || selBillList.Count <= 0)
            {
                return new RetMessage
                {
                    Status = RetStatus.Failure,
                    Message = "其他入库对应的出入库流程信息未找到"
                };
            }
            // Set only on the success path, so a failure never alters request.TranType.
            request.TranType = TranType;
            return await repository.MisInStockSubmit(request, selBillList);

        }

        /// <summary>
        /// 其他出库提交
        /// </summary>
        /// <param name="request">
        /// 出库日期：InDate ; 物料条码集合：List<BD_BARCODERS2>
        /// </param>
        /// <returns></returns>
        public async Task<RetMessage> MisRetStockSubmit(InputBarCode<BD_BARCODERS2> request)
        {
            if (request.barcodeList == null || request.barcodeList.Count <= 0)
            {
                return new RetMessage
                {
                    Status = RetStatus.Failure,
                    Message = "提交信息为空"
                };
            }
            // The issue path uses STK_MISDELIVERY but otherwise repeats MisInStockSubmit step for
            // step.
            var TranType = "STK_MISDELIVERY";
            var selBillList = await _selBillRepository.QuerySelBill(request.orgID, TranType);
            if (selBillList == null || selBillList.Count <= 0)
            {
                return new RetMessage
                {
                    Status = RetStatus.Failure,
                    Message = "其他出库对应的出入库流程信息未找到"
                };
            }
            request.TranType = TranType;
            return await repository.MisRetStockSubmit(request, selBillList);

        }
    }
}
