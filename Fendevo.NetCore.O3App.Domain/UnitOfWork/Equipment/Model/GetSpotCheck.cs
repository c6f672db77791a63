/*
 * Holds one spot-check row whose non-nullable DateTime fields read DateTime.MinValue when unset,
 * and whose SubItem is typed as object, so its nested shape is whatever the filler assigns and
 * readers must cast it.
 */
using System;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.Model
{
    public class GETSPOTCHECK
    {
        public string FINTERID { get; set; }
        public string FBILLNO { get; set; }
        public DateTime FEFFECTIVEDATE { get; set; }
        public DateTime M_YMD { get; set; }
        public string FNAME { get; set; }
        public string FFTYPE { get; set; }
        public bool FISSHOWLIMIT { get; set; }
        public bool FISCREATEREPAIR { get; set; }
        public string FEXECTOR { get; set; }
        public string FDEPTNAME { get; set; }
        public object SubItem{get;set;}
    }
}
