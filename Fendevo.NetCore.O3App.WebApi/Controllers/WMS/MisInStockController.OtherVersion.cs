/*
 * Forwards barcode-based miscellaneous stock submissions of BD_BARCODERS2 rows to
 * IMisInStockService from two authenticated POST actions. Each action runs inside the base
 * TryProcess with LoginInfo. It treats a null or zero-Status reply as failure and otherwise casts
 * the reply's Data to a string-keyed dictionary.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Fendevo.NetCore.O3App.Domain;
using Fendevo.NetCore.O3App.Domain.Models;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.WebApi.Filters;
using Fendevo.NetCore.O3App.WebApi.Models;
using Fendevo.NetCore.O3App.WebApi.Util;

namespace Fendevo.NetCore.O3App.WebApi.Controllers.WMS
{
    [Authorize]
    public class MisInStockController : BaseApiController<MisInStockController>
    {
        /// <summary>
        /// Set once in the constructor. The actions use only this field and their request.
        /// </summary>
        private readonly IMisInStockService service;

        public MisInStockController(IMapper mapper, ILogger<MisInStockController> logger, IMisInStockService Service) : base(mapper, logger)
        {
            service = Service;
        }

        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<object>> MisInStockSubmit([FromBody] InputBarCode<BD_BARCODERS2> request)
        {
            return await TryProcess(async (input) =>
            {
                var retMess =await service.MisInStockSubmit(request);
                // Status 0 counts as failure, so the service's Message leaves as an O3AppException
                // instead of a result.
                if (retMess == null || retMess.Status == 0) throw new O3AppException(retMess.Message);
                // Data must be a Dictionary<string, Object> holding a "data" key: another type
                // throws InvalidCastException and a missing key throws KeyNotFoundException.
                return ((Dictionary<string, Object>)retMess.Data)["data"];
            }
            , LoginInfo);
        }
        
        /// <summary>
        /// 其他出库
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<Dictionary<string, Object>>> MisRetStockSubmit([FromBody] InputBarCode<BD_BARCODERS2> request)
        {
            return await TryProcess(async (input) =>
            {
                var retMess =await service.MisRetStockSubmit(request);
                if (retMess == null || retMess.Status == 0) throw new O3AppException(retMess.Message);
                // Unlike MisInStockSubmit, this returns the whole dictionary rather than its
                // "data" entry, which matches the declared response type.
                return ((Dictionary<string, Object>)retMess.Data);
            }
            , LoginInfo);
        }
    }
}
