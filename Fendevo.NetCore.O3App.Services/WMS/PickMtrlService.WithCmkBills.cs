/*
 * Turns a batch of scanned barcodes into pick, feed or return bills and writes them in one
 * database transaction. Each submit method first resets some or all of the barcodes' source
 * fields, then asks the pick repository to group the barcodes into headers. For each header it
 * asks the repository to build the full set of records, and writes every part through the db
 * handle from MyFile.CreateDb. A failed build or any exception while writing rolls back the
 * transaction, so no header of the batch is kept; otherwise all headers are committed together.
 * The three methods differ in which barcodes have their source fields reset, and in the repository
 * calls and bill kind they use.
 */
using Fendevo.NetCore.O3App.Shared.ErrorHandler;
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using O3App.Entitys;
using Fendevo.NetCore.O3App.Shared;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Repositories.UnitOfWork.WMS;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    [MapTo(typeof(IPickMtrlService), ServiceLifetime.Transient)]
    public partial class PickMtrlService : ServiceBase<BaseEntity, IPickMtrlRepository>, IPickMtrlService
    {
        private readonly ISelBillRepository _selBillRepository;
        private readonly IPickMtrlRepository _pickMtrlRepository;
        public PickMtrlService(IPickMtrlRepository pickMtrlRepository, ISelBillRepository selBillRepository) : base(pickMtrlRepository)
        {
            // Both repositories are passed to Init before being kept in fields; the pick
            // repository is also handed to the base class.
            Init(pickMtrlRepository);
            Init(selBillRepository);
            _selBillRepository = selBillRepository;
            _pickMtrlRepository = pickMtrlRepository;
        }

        /// <summary>
        /// 扫描提交拣料单
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<RetMessage> PickMtrlSubmit(InputBarCode<BD_BARCODERS2> request)
        {
            // Among barcodes whose FSRCFORMID is blank, the anonymous (FSRCFORMID, FSRCBILLNO,
            // FDEPTID) values are compared by value. If there are two or more distinct ones, for
            // example bill numbers A and B, the method returns error code 1 naming the FSRCBILLNO
            // of every such barcode, before anything is written.
            if (request.Data.Where(b => b.FSRCFORMID.IsNullOrWhiteSpace()).Select(b => new { b.FSRCFORMID, FSRCBILLNO = b.FSRCBILLNO, b.FDEPTID }).Distinct().Count() > 1) return BaseAppliction.DescribeError(1, $"条码 {string.Join(",", request.Data.Where(b => b.FSRCFORMID.IsNullOrWhiteSpace()).Select(b => b.FSRCBILLNO))} 违反租户单号不能相同的规则");
            // Barcodes with a null or empty FSRCFORMID have every source reference cleared,
            // strings to empty and entry ids to 0, including the MO and PPBOM fields under
            // FSRCINFO. Barcodes that have a source form keep their values.
            request.Data.Where(b => string.IsNullOrEmpty(b.FSRCFORMID)).ToList().ForEach(o =>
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
            // The repository groups the barcodes into headers; an unsuccessful result is returned
            // as is, and no transaction is started.
            var headOrErrors = await _pickMtrlRepository.CreatePickHead(request.UserId, request.UserCode, request.Data, request.SlnId);
            if (!headOrErrors.Success) return headOrErrors;
            var resp = new RetMessage();
            // CreateDb returns a pair: Item1 is the database handle used for all writes, and Item2
            // is only read for its FJUNQTY total.
            var ex = MyFile.CreateDb();
            var db = ex.Item1;

            // Baseline FJUNQTY total over Item1, taken before the transaction begins; each header
            // later subtracts it from the Item2 total.
            var sun = ex.Item1.Sum<decimal>(oo => oo.FJUNQTY);
            // Every write from here up to the commit shares this one transaction on db.
            await db.BeginTransAsync();
            try
            {
                var err = new ErrorId();
                var headers = headOrErrors.Data;
                // An empty header set returns error code 1, whose text uses ErrorMsg of the
                // ErrorId created just above.
                if (headers.Count == 0) return BaseAppliction.DescribeError(1, $"请修正{err.ErrorMsg}");
                // Header values are built and written one at a time; the loop ends at the first
                // header whose build fails.
                foreach (var item in headers)
                {
                    var retMsg = await _pickMtrlRepository.CreateCmkPickMtrlByClean(item.Value, request.UserId, request.UserCode, request.SlnId, Utils.CmkBillKindEnum.拣料单);
                    // A header that fails to build rolls back the whole call and its error is
                    // returned.
                    if (!retMsg.Success) { await db.RoolbackTransAsync(); return retMsg; }

                    // Holds every record built for this header and is replaced on each iteration.
                    err = retMsg.Data;

                    // Write order per header: the pick bill head and storage operation, their item
                    // rows, the source update, the sel bill with its items, material entries and
                    // lots, and finally the SETCLOSE update.
                    db.Insert(err.PickMtrl);
                    db.Insert(err.CmkOpStorage);
                    foreach (var xit in err.PickMtrlItem.Values) db.Insert(xit);
                    foreach (var xit in err.Opstorage2Item.Values) db.Insert(xit);

                    // The amount passed to CKDHSOURCE is the Item2 FJUNQTY total minus the
                    // baseline; with a baseline of 10 and an Item2 total of 15 it is 5. The
                    // baseline is fixed, so every header is measured against the state before the
                    // transaction.
                    var sun1 = ex.Item2.Sum<decimal>(oo => oo.FJUNQTY) - sun;
                    var prem = db.Update(err.CKDHSOURCE(sun1));

                    var sel = db.Insert(err.SelBill);
                    foreach (var xit in err.SelBillItem.Values) db.Insert(xit);
                    foreach (var xit in err.SelBillEntryMtrl.Values) db.Insert(xit);
                    foreach (var xit in err.EntryMtrlLot.Values) db.Insert(xit);
                    // The SETCLOSE update is the last write for the header and comes after all sel
                    // bill rows are inserted.
                    var se = db.Update(err.SETCLOSE());
                }
                // The call reports success only when every header was written above.
                await db.CommitTransAsync();
                // Success is set only here; the catch blocks leave it unset and set Code to 1.
                resp.Success = true;
                return resp;
            }
            catch (BusinessException ex1)
            {
                // A BusinessException carries its text in ErrorMessage, which becomes the response
                // message after the rollback.
                await db.RoolbackTransAsync();
                resp.Code = 1;
                resp.Message = ex1.ErrorMessage;
                return resp;
            }
            catch (Exception ex2)
            {
                // Any other exception is also rolled back and reported through its Message with
                // code 1, so the caller gets a response instead of the exception.
                await db.RoolbackTransAsync();
                resp.Code = 1;
                resp.Message = ex2.Message;
                return resp;
            }
        }

        /// <summary>
        /// 扫描提交上料单
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<RetMessage> FeedMtrlSubmit(InputBarCode<BD_BARCODERS2> request)
        {
            // Unlike the pick and return submits, every barcode has its source references cleared,
            // whatever its FSRCFORMID, and no check on distinct source bills is made.
            foreach (var o in request.Data)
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
            }
            // CreateFeedHead groups the cleared barcodes; an unsuccessful result is returned
            // before any transaction begins.
            var headOrErrors = await _pickMtrlRepository.CreateFeedHead(request.UserId, request.UserCode, request.Data, request.SlnId);
            if (!headOrErrors.Success) return headOrErrors;

            var resp = new RetMessage();
            var ex = MyFile.CreateDb();
            var db = ex.Item1;

            // Same baseline as in the pick submit: the Item1 FJUNQTY total before the transaction,
            // later subtracted from the Item2 total for each header.
            var sun = ex.Item1.Sum<decimal>(oo => oo.FJUNQTY);
            await db.BeginTransAsync();
            try
            {
                var err = new ErrorId();
                var headers = headOrErrors.Data;
                if (headers.Count == 0) return BaseAppliction.DescribeError(1, $"请修正{err.ErrorMsg}");
                foreach (var item in headers)
                {
                    // Feed bills use the same builder as pick bills and differ only in the 上料单
                    // bill kind; a failed build rolls back and returns its message.
                    var retMsg = await _pickMtrlRepository.CreateCmkPickMtrlByClean(item.Value, request.UserId, request.UserCode, request.SlnId, Utils.CmkBillKindEnum.上料单);
                    if (!retMsg.Success) { await db.RoolbackTransAsync(); return retMsg; }

                    err = retMsg.Data;

                    db.Insert(err.PickMtrl);
                    db.Insert(err.CmkOpStorage);
                    foreach (var xit in err.PickMtrlItem.Values) db.Insert(xit);
                    foreach (var xit in err.Opstorage2Item.Values) db.Insert(xit);

                    var sun1 = ex.Item2.Sum<decimal>(oo => oo.FJUNQTY) - sun;
                    var prem = db.Update(err.CKDHSOURCE(sun1));

                    var sel = db.Insert(err.SelBill);
                    foreach (var xit in err.SelBillItem.Values) db.Insert(xit);
                    foreach (var xit in err.SelBillEntryMtrl.Values) db.Insert(xit);
                    foreach (var xit in err.EntryMtrlLot.Values) db.Insert(xit);
                    var se = db.Update(err.SETCLOSE());
                }
                await db.CommitTransAsync();
                resp.Success = true;
                return resp;
            }
            catch (BusinessException ex1)
            {
                await db.RoolbackTransAsync();
                resp.Code = 1;
                resp.Message = ex1.ErrorMessage;
                return resp;
            }
            catch (Exception ex2)
            {
                await db.RoolbackTransAsync();
                resp.Code = 1;
                resp.Message = ex2.Message;
                return resp;
            }
        }

        /// <summary>
        /// 扫描提交退料单
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public async Task<RetMessage> ReturnMtrlSubmit(InputBarCode<BD_BARCODERS2> request)
        {
            // Same rule as for pick bills: barcodes with a blank FSRCFORMID must share one source
            // form, bill number and department, or the call fails before writing.
            if (request.Data.Where(b => b.FSRCFORMID.IsNullOrWhiteSpace()).Select(b => new { b.FSRCFORMID, FSRCBILLNO = b.FSRCBILLNO, b.FDEPTID }).Distinct().Count() > 1) return BaseAppliction.DescribeError(1, $"条码 {string.Join(",", request.Data.Where(b => b.FSRCFORMID.IsNullOrWhiteSpace()).Select(b => b.FSRCBILLNO))} 违反租户单号不能相同的规则");
            request.Data.Where(b => string.IsNullOrEmpty(b.FSRCFORMID)).ToList().ForEach(o =>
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
            // Return headers come from CreateReturnHead rather than from the pick or feed
            // grouping.
            var headOrErrors = await _pickMtrlRepository.CreateReturnHead(request.UserId, request.UserCode, request.Data, request.SlnId);
            if (!headOrErrors.Success) return headOrErrors;

            var resp = new RetMessage();
            var ex = MyFile.CreateDb();
            var db = ex.Item1;

            var sun = ex.Item1.Sum<decimal>(oo => oo.FJUNQTY);
            await db.BeginTransAsync();
            try
            {
                var err = new ErrorId();
                var headers = headOrErrors.Data;
                if (headers.Count == 0) return BaseAppliction.DescribeError(1, $"请修正{err.ErrorMsg}");
                foreach (var item in headers)
                {
                    // Return bills use the return builder, whose result holds its head and item
                    // rows in CmkPickMtrl and CmkPickMtrlItem instead of PickMtrl and
                    // PickMtrlItem.
                    var retMsg = await _pickMtrlRepository.CreateCmkReturnMtrlByClean(item.Value, request.UserId, request.UserCode, request.SlnId, Utils.CmkBillKindEnum.退料单);
                    if (!retMsg.Success) { await db.RoolbackTransAsync(); return retMsg; }

                    err = retMsg.Data;

                    db.Insert(err.CmkPickMtrl);
                    db.Insert(err.CmkOpStorage);
                    foreach (var xit in err.CmkPickMtrlItem.Values) db.Insert(xit);
                    foreach (var xit in err.Opstorage2Item.Values) db.Insert(xit);

                    // As in the other submits, the CKDHSOURCE amount is the Item2 FJUNQTY total
                    // minus the baseline taken before the transaction.
                    var sun1 = ex.Item2.Sum<decimal>(oo => oo.FJUNQTY) - sun;
                    var prem = db.Update(err.CKDHSOURCE(sun1));

                    var sel = db.Insert(err.SelBill);
                    foreach (var xit in err.SelBillItem.Values) db.Insert(xit);
                    foreach (var xit in err.SelBillEntryMtrl.Values) db.Insert(xit);
                    foreach (var xit in err.EntryMtrlLot.Values) db.Insert(xit);
                    var se = db.Update(err.SETCLOSE());
                }
                // The commit happens once, after every return header has been written.
                await db.CommitTransAsync();
                resp.Success = true;
                return resp;
            }
            catch (BusinessException ex1)
            {
                await db.RoolbackTransAsync();
                resp.Code = 1;
                resp.Message = ex1.ErrorMessage;
                return resp;
            }
            catch (Exception ex2)
            {
                await db.RoolbackTransAsync();
                resp.Code = 1;
                resp.Message = ex2.Message;
                return resp;
            }
        }
    }
}
