/*
 * Plain request object with no logic: an integer mode, string id, number and name fields for a
 * station and for a resource, and a string code.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.ESOP.ESOP
{
    public class ESOPRequest
    {
        public int FMode { get; set; }

        public string FSTATIONID { get; set; }
        public string FSTATIONNUMBER { get; set; }
        public string FSTATIONNAME { get; set; }
        public string FRESOURCEID { get; set; }
        public string FRESOURCENUMBER { get; set; }
        public string FRESOURCENAME { get; set; }

        public string FCODE { get; set; }
    }
}
