/*
 * Declares a repository that the MapTo attribute registers as a transient implementation of
 * IMisInStockRepository, built on RepositoryBase<BaseEntity>, which keeps a barcode service passed
 * in through its constructor.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Domain.Interface;
using Fendevo.NetCore.O3App.Domain.UnitOfWork.WMS.IRepositories;
using Fendevo.NetCore.O3App.Shared;
using System.Linq.Expressions;

namespace Fendevo.NetCore.O3App.Repositories.WMS
{
    [MapTo(typeof(IMisInStockRepository), serviceLifetime: ServiceLifetime.Transient)]
    public partial class MisInStockRepository : RepositoryBase<BaseEntity>, IMisInStockRepository
    {
        private readonly Domain.UnitOfWork.WMS.IServices.IBarcodeService _barcodeService;

        /// <summary>
        /// The transient lifetime means each resolution constructs a new repository that holds the
        /// barcode service instance it receives.
        /// </summary>
        public MisInStockRepository(Domain.UnitOfWork.WMS.IServices.IBarcodeService barcodeService)
        {
            _barcodeService = barcodeService;
        }
    }
}
