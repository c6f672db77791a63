/*
 * Adapts the app's IMapper to AutoMapper and forwards both calls unchanged; the attribute ties it
 * to IMapper at singleton lifetime.
 */
using Microsoft.Extensions.DependencyInjection;
using Fendevo.NetCore.O3App.Shared;

namespace Fendevo.NetCore.O3App.Infrastructure
{
    [MapTo(typeof(IMapper),ServiceLifetime.Singleton)]
    public class ObjectMapper : IMapper
    {
        private readonly AutoMapper.IMapper mapper;

        public ObjectMapper(AutoMapper.IMapper mapper)
        {
            this.mapper = Guard.ArgumentNotNull(mapper, nameof(mapper));
        }

        public TDestination Map<TDestination>(object source)
        {
            return mapper.Map<TDestination>(source);
        }

        /// <summary>
        /// Fills the given destination instance from source and returns what AutoMapper returns,
        /// instead of building a new object.
        /// </summary>
        public TDestination Map<TSource, TDestination>(TSource source, TDestination destination)
        {
            return mapper.Map(source, destination);
        }
    }
}
