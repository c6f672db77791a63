/*
 * Registers a transient IPickMtrlService implementation that holds a pick-material repository and
 * a sel-bill repository. The constructor passes the pick-material repository to the base class,
 * calls Init on both repositories, and then stores them in the two fields.
 */
using System.Data.Common;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IServices;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.Model;
using Fendevo.NetCore.O3App.Shared;
using Microsoft.Extensions.DependencyInjection;

namespace Fendevo.NetCore.O3App.Services.WMS
{
    [MapTo(typeof(IPickMtrlService), ServiceLifetime.Transient)]
    public partial class PickMtrlService : ServiceBase<BaseEntity, IPickMtrlRepository>, IPickMtrlService
    {
        private readonly ISelBillRepository _selBillRepository;
        private readonly IPickMtrlRepository _pickMtrlRepository;
        public PickMtrlService(IPickMtrlRepository pickMtrlRepository, ISelBillRepository selBillRepository) : base(pickMtrlRepository)
        {
            Init(pickMtrlRepository);
            Init(selBillRepository);
            _selBillRepository = selBillRepository;
            _pickMtrlRepository = pickMtrlRepository;
        }
    }
}
