/*
 * Passes OEM semi-finished goods submissions of BD_BARCODERS5 rows to IOEMInStockService, one
 * action for inbound and one for returns. Both run inside the base TryProcess with LoginInfo and
 * turn a zero-Status reply into an O3AppException carrying the service's Message. On success they
 * hand back only the "data" entry of the reply's dictionary.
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
    public class OEMInStockController : BaseApiController<OEMInStockController>
    {
        private readonly IOEMInStockService service;

        public OEMInStockController(IMapper mapper, ILogger<OEMInStockController> logger, IOEMInStockService Service) : base(mapper, logger)
        {
            service = Service;
        }

        /// <summary>
        /// 代工厂半成品入库：提交
        /// </summary>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<object>> InStockSubmit([FromBody] InputBarCode<BD_BARCODERS5> request)
        {
            // The lambda ignores its input argument and reads the captured request directly.
            return await TryProcess(async (input) =>
            {
                var retMess =await service.InStockSubmit(request);
                // A reply whose Status is 0 is never returned as data; its Message becomes the
                // exception text.
                if (retMess == null || retMess.Status == 0) throw new O3AppException(retMess.Message);
                return ((Dictionary<string, Object>)retMess.Data)["data"];
            }
            , LoginInfo);
        }

        /// <summary>
        /// 代工厂退半成品入库：提交
        /// </summary>
        [HttpPost]
        [Idempotent]
        public async Task<BaseResponse<object>> RetStockSubmit([FromBody] InputBarCode<BD_BARCODERS5> request)
        {
            return await TryProcess(async (input) =>
            {
                var retMess =await service.RetStockSubmit(request);
                if (retMess == null || retMess.Status == 0) throw new O3AppException(retMess.Message);
                // Same unwrapping as InStockSubmit: Data is cast to Dictionary<string, Object> and
                // its "data" entry is returned. A missing key throws KeyNotFoundException.
                return ((Dictionary<string, Object>)retMess.Data)["data"];
            }
            , LoginInfo);
        }
        
        
    }
}
