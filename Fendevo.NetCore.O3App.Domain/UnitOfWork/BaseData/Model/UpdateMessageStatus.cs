/*
 * Message read-status update with reader, time and read flag, all as strings.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model
{
    public class UpdateMessageStatus
    {
        public string FReadUser { get; set; }
        public string FDateTime { get; set; }
        public string FIsRead { get; set; }
    }
}
