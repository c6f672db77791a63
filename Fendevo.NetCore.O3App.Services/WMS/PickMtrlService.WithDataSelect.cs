/*
 * Handles three material-request submissions (pick, feed/supplement and return) built from scanned
 * barcode messages, and all three run the same sequence against the pick-material repository. Each
 * first captures the first distinct source document (form id, bill number, department) from the
 * incoming barcodes. It then runs DataSelect on the untouched request, blanks every barcode's
 * source and manufacturing/BOM references, and groups the cleared barcodes with GroupBarCodeMsg.
 * If a group matches the captured source, PickMtrlSubmitZC supplies extra rows that are merged
 * into the DataSelect rows. The request is mutated in place, so the capture, select, clear and
 * group order matters.
 */
using Fendevo.NetCore.O3App.Domain.Extentions;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.Utility;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.BaseData;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS;
using Fendevo.Data;
using System.Data.Common;
using System.Linq.Expressions;
using Fendevo.NetCore.O3App.Domain.NetCore.MultipleTenant;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    /// <summary>
    /// The attribute ties this class to IPickMtrlService with the dependency-injection transient
    /// lifetime.
    /// </summary>
    [MapTo(typeof(IPickMtrlService), ServiceLifetime.Transient)]
    public class PickMtrlService : ServiceBase<BaseEntity, IPickMtrlRepository>, IPickMtrlService
    {
        /// <summary>
        /// Every query in the three submit methods goes through this repository, which is also
        /// handed to the base class.
        /// </summary>
        private readonly IPickMtrlRepository _pickMtrlRepository;
        private readonly ISelBillRepository _selBillRepository;

        public PickMtrlService(IPickMtrlRepository pickMtrlRepository
            , ISelBillRepository selBillRepository)
            : base(pickMtrlRepository)
        {
            Init(pickMtrlRepository);
            Init(selBillRepository);

            _selBillRepository = selBillRepository;
            _pickMtrlRepository = pickMtrlRepository;
        }

        /// <summary>
        /// 领料申请
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<RetMessage> PickMtrlSubmit(InputBarCode<BD_BARCODERS2> request)
        {
            // Captured before the clearing loop below, which would otherwise leave these values
            // empty. Distinct compares the anonymous objects on all three values, and
            // FirstOrDefault keeps only the first, so barcodes from bill A and bill B follow only
            // A. With no sourced barcode, curInv is null and the supplementary lookup is skipped.
            var curInv = request.BarCodeMsgs.Where(b => !b.FSRCFORMID.IsNullOrWhiteSpace()).Select(b => new
            {
                FSRCFORMID = b.FSRCFORMID,
                FSRCBILLNO = b.FSRCBILLNO,
                FDEPTID = b.FDEPTID
            }).Distinct().FirstOrDefault();

            // DataSelect must see the original source references, so it has to run before the
            // fields are blanked.
            var SelResult = await _pickMtrlRepository.DataSelect(request);
            // Mapped to the edit model so it can be unioned with the supplementary rows of the
            // same type.
            var ret = SelResult.MapTo<List<BD_BARCODERS2_EDIT>>();
            // Clears the source, manufacturing-order and BOM references on each barcode in place,
            // so the caller's request object keeps these blanked values. GroupBarCodeMsg then
            // groups barcodes without them.
            request.BarCodeMsgs.ForEach(o =>
            {
                o.FSRCFORMID = string.Empty;
                o.FSRCID = string.Empty;
                o.FSRCENTRYID = 0;
                o.FSRCDETAILID = string.Empty;
                o.FSRCBILLNO = string.Empty;
                o.FSRCINFO.FMOID = string.Empty;
                o.FSRCINFO.FMOENTRYID = 0;
                o.FSRCINFO.FMOBILLNO = string.Empty;
                o.FSRCINFO.FMODETAILID = string.Empty;
                o.FSRCINFO.FPPBOMID = string.Empty;
                o.FSRCINFO.FPPBOMBILLNO = string.Empty;
                o.FSRCINFO.FPPBOMENTRYID = 0;
                o.FSRCINFO.FPPBOMDETAILID = string.Empty;
            });

            // Each group row carries a source bill type, source bill number, department and pick
            // department used in the match below.
            List<VW_INV_FEED_PICK_GROUP> BarGroup = await _pickMtrlRepository.GroupBarCodeMsg(request);

            // A supplementary lookup needs all three captured values.
            if (curInv != null && curInv.FSRCFORMID != null && curInv.FSRCBILLNO != null && curInv.FDEPTID != null)
            {
                // A group matches only when its bill type equals the captured form id, its bill
                // number equals the captured bill number and its department equals the captured
                // department. Only the first such group is used.
                var SRCresult = BarGroup.FirstOrDefault(x => x.FPICKSRCSTOCKBILLTYPE == curInv.FSRCFORMID
                && x.FPICKSRCSTOCKBILLNO == curInv.FSRCBILLNO && x.FDEPTID == curInv.FDEPTID);

                if (SRCresult != null)
                {
                    // Passes the captured form id and bill number, but takes the department from
                    // the matched group's pick department rather than from the barcode.
                    var ZCresult = await _pickMtrlRepository.PickMtrlSubmitZC(curInv.FSRCFORMID, curInv.FSRCBILLNO, SRCresult.FPICKDEPTID);
                    var ZCret = ZCresult.MapTo<List<BD_BARCODERS2_EDIT>>();
                    // Union adds only rows not already present under the element type's default
                    // equality comparer, and it also drops repeats within the first list.
                    ret = ret.Union(ZCret).ToList();
                }
            }

            // An empty list from both queries counts as failure, just like a null one.
            if ((ret?.Any() ?? false))
            {
                return new RetMessage(0, "Success", ret);
            }
            // The failure text is taken from request.Message rather than from a fixed string.
            return new RetMessage(-1, request.Message, null);
        }

        /// <summary>
        /// 配补料申请
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<RetMessage> FeedMtrlSubmit(InputBarCode<BD_BARCODERS2> request)
        {
            // Same capture as in PickMtrlSubmit, and it must likewise happen before the fields are
            // cleared below.
            var curInv = request.BarCodeMsgs.Where(b => !b.FSRCFORMID.IsNullOrWhiteSpace()).Select(b => new
            {
                FSRCFORMID = b.FSRCFORMID,
                FSRCBILLNO = b.FSRCBILLNO,
                FDEPTID = b.FDEPTID
            }).Distinct().FirstOrDefault();

            var SelResult = await _pickMtrlRepository.DataSelect(request);
            var ret = SelResult.MapTo<List<BD_BARCODERS2_EDIT>>();
            request.BarCodeMsgs.ForEach(o =>
            {
                o.FSRCFORMID = string.Empty;
                o.FSRCID = string.Empty;
                o.FSRCENTRYID = 0;
                o.FSRCDETAILID = string.Empty;
                o.FSRCBILLNO = string.Empty;
                o.FSRCINFO.FMOID = string.Empty;
                o.FSRCINFO.FMOENTRYID = 0;
                o.FSRCINFO.FMOBILLNO = string.Empty;
                o.FSRCINFO.FMODETAILID = string.Empty;
                o.FSRCINFO.FPPBOMID = string.Empty;
                o.FSRCINFO.FPPBOMBILLNO = string.Empty;
                o.FSRCINFO.FPPBOMENTRYID = 0;
                o.FSRCINFO.FPPBOMDETAILID = string.Empty;
            });

            List<VW_INV_FEED_PICK_GROUP> BarGroup = await _pickMtrlRepository.GroupBarCodeMsg(request);

            if (curInv != null && curInv.FSRCFORMID != null && curInv.FSRCBILLNO != null && curInv.FDEPTID != null)
            {
                var SRCresult = BarGroup.FirstOrDefault(x => x.FPICKSRCSTOCKBILLTYPE == curInv.FSRCFORMID
                && x.FPICKSRCSTOCKBILLNO == curInv.FSRCBILLNO && x.FDEPTID == curInv.FDEPTID);

                if (SRCresult != null)
                {
                    // Differs from the pick and return paths only by passing isSubmit: false.
                    // Those two leave the parameter at its default.
                    var ZCresult = await _pickMtrlRepository.PickMtrlSubmitZC(curInv.FSRCFORMID, curInv.FSRCBILLNO, SRCresult.FPICKDEPTID, isSubmit: false);
                    var ZCret = ZCresult.MapTo<List<BD_BARCODERS2_EDIT>>();
                    ret = ret.Union(ZCret).ToList();
                }
            }

            if ((ret?.Any() ?? false))
            {
                return new RetMessage(0, "Success", ret);
            }
            return new RetMessage(-1, request.Message, null);
        }

        /// <summary>
        /// 退料申请
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<RetMessage> ReturnMtrlSubmit(InputBarCode<BD_BARCODERS2> request)
        {
            // The return path follows PickMtrlSubmit step for step, including the default isSubmit
            // on the supplementary query.
            var curInv = request.BarCodeMsgs.Where(b => !b.FSRCFORMID.IsNullOrWhiteSpace()).Select(b => new
            {
                FSRCFORMID = b.FSRCFORMID,
                FSRCBILLNO = b.FSRCBILLNO,
                FDEPTID = b.FDEPTID
            }).Distinct().FirstOrDefault();

            var SelResult = await _pickMtrlRepository.DataSelect(request);
            var ret = SelResult.MapTo<List<BD_BARCODERS2_EDIT>>();
            request.BarCodeMsgs.ForEach(o =>
            {
                o.FSRCFORMID = string.Empty;
                o.FSRCID = string.Empty;
                o.FSRCENTRYID = 0;
                o.FSRCDETAILID = string.Empty;
                o.FSRCBILLNO = string.Empty;
                o.FSRCINFO.FMOID = string.Empty;
                o.FSRCINFO.FMOENTRYID = 0;
                o.FSRCINFO.FMOBILLNO = string.Empty;
                o.FSRCINFO.FMODETAILID = string.Empty;
                o.FSRCINFO.FPPBOMID = string.Empty;
                o.FSRCINFO.FPPBOMBILLNO = string.Empty;
                o.FSRCINFO.FPPBOMENTRYID = 0;
                o.FSRCINFO.FPPBOMDETAILID = string.Empty;
            });

            List<VW_INV_FEED_PICK_GROUP> BarGroup = await _pickMtrlRepository.GroupBarCodeMsg(request);

            if (curInv != null && curInv.FSRCFORMID != null && curInv.FSRCBILLNO != null && curInv.FDEPTID != null)
            {
                // The same three-way match on bill type, bill number and department decides
                // whether supplementary rows are fetched.
                var SRCresult = BarGroup.FirstOrDefault(x => x.FPICKSRCSTOCKBILLTYPE == curInv.FSRCFORMID
                && x.FPICKSRCSTOCKBILLNO == curInv.FSRCBILLNO && x.FDEPTID == curInv.FDEPTID);

                if (SRCresult != null)
                {
                    var ZCresult = await _pickMtrlRepository.PickMtrlSubmitZC(curInv.FSRCFORMID, curInv.FSRCBILLNO, SRCresult.FPICKDEPTID);
                    var ZCret = ZCresult.MapTo<List<BD_BARCODERS2_EDIT>>();
                    ret = ret.Union(ZCret).ToList();
                }
            }

            // As in the other two methods, code 0 carries the merged rows and -1 carries
            // request.Message with no data.
            if ((ret?.Any() ?? false))
            {
                return new RetMessage(0, "Success", ret);
            }
            return new RetMessage(-1, request.Message, null);
        }
    }

}
