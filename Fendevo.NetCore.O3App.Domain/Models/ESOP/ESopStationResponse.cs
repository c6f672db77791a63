/*
 * Nested response shape for ESop station queries. Each station carries an id, number and name plus
 * a list of sources, and each source in turn carries its own id, number and name and lists its
 * process codes.
 */
namespace Fendevo.NetCore.O3App.Domain.Models.ESOP
{
    using System.Collections.Generic;
    /// <summary>
    /// 查询ESop电子作业指导推送工站列表返回数据
    /// </summary>
    public class ESopStationResponse
    {
        public string StationId { get; set; }
        public string StationNumber { get; set; }
        public string StationName { get; set; }
        public List<SourceResopnse> SourceInfoList { get; set; }
    }
    
    public class SourceResopnse
    {
        public string SourceId { get; set; }
        public string SourceNumber { get; set; }
        public string SourceName { get; set; }
        public List<ProcessCodeInfo> ProcessCodeInfoList { get; set; }
    }
    
    public class ProcessCodeInfo
    {
        public string ProcessCode { get; set; }
    }
}
