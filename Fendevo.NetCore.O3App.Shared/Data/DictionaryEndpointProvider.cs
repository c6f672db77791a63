/*
 * Holds a dictionary of named DbEndpoint entries and raises EndpointChanged with the changed and
 * deleted entries when TriggerEvent is called.
 */
using System;
using System.Collections.Generic;

namespace Fendevo.NetCore.O3App.Shared.Data
{
    public class DictionaryEndpointProvider : IDbEndpointProvider
    {
        private readonly IDictionary<string, DbEndpoint> _endpoints;

        public event EventHandler<EndpointChangedEventArgs> EndpointChanged;

        public DictionaryEndpointProvider(IDictionary<string, DbEndpoint> endpoints)
        {
            // The caller's dictionary reference is stored as is, so later changes the caller makes
            // to it show through GetEndpoints.
            _endpoints = endpoints;
        }

        public IDictionary<string, DbEndpoint> GetEndpoints()
        {
            return _endpoints;
        }

        /// <summary>
        /// 触发站点数据库配置修改事件
        /// </summary>
        public void TriggerEvent(EndpointChangedEventArgs args)
        {
            // With no subscribers this does nothing. Handlers run synchronously on the calling
            // thread with this provider as sender.
            EndpointChanged?.Invoke(this, args);
        }
    }

    public class EndpointChangedEventArgs : EventArgs
    {
        /// <summary>
        /// 变化的数据库配置
        /// </summary>
        public IDictionary<string, DbEndpoint> ChangedEndpoints { get; set; }

        /// <summary>
        /// 需要删除的数据库配置
        /// </summary>
        public IDictionary<string, DbEndpoint> DeleteEndpoints { get; set; }
    }
}
