using Fendevo.NetCore.O3App.Shared;

namespace Fendevo.NetCore.O3App.Domain {
	/// <summary>
	/// Service Base: 服务基类
	/// </summary>
	public abstract class ServiceBase<TService> where TService : ServiceBase<TService> {
		/// <summary>
		///*** Constructor: 构造函数
		/// </summary>
		protected ServiceBase(IMapper mapper, ILogger<TService> logger) {
			// A missing mapper or logger fails here at construction instead of on first use.
			Mapper = mapper ?? throw new System.ArgumentNullException(nameof(mapper));
			Logger = logger ?? throw new System.ArgumentNullException(nameof(logger));
		}
		/// <summary>
		///*** IMapper: 对象映射机制
		/// </summary>
		public IMapper Mapper { get; }

		/// <summary>
		///*** ILogger: 日志机制
		/// </summary>
		public ILogger Logger { get; }
	}

	/// <summary>
	/// Service Base: 服务基类
	/// </summary>
	public abstract class ServiceBase<TService, TRepository> : ServiceBase<TService> where TService : ServiceBase<TService> where TRepository : class {
		/// <summary>
		///*** Constructor: 构造函数
		/// </summary>
		protected ServiceBase(TRepository repository, IMapper mapper, ILogger<TService> logger) : base(mapper, logger) {
			// TRepository is constrained to a reference type, which lets the null check compile. A
			// null repository is rejected just like a null mapper or logger.
			Repository = repository ?? throw new System.ArgumentNullException(nameof(repository));
		}

		#region Properties: ## repository: dal仓储
		/// <summary>
		/// The repository is set once in the constructor, and derived services read it through this
		/// property.
		/// </summary>
		public TRepository Repository { get; }
		#endregion
	}
}
