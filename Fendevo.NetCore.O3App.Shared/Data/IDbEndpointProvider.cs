/*
 * Contract for an endpoint source keyed by database name, which can also announce endpoint changes
 * through an event.
 */
using System;
using System.Collections.Generic;

namespace Fendevo.NetCore.O3App.Shared.Data
{
    /// <summary>
    /// 数据库站点配置提供者，键为数据库名
    /// </summary>
    public interface IDbEndpointProvider
    {
        event EventHandler<EndpointChangedEventArgs> EndpointChanged;

        IDictionary<string, DbEndpoint> GetEndpoints();
    }
}
