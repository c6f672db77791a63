/*
 * Carries a basicType string, one string-keyed data dictionary and a list of such dictionaries in
 * SData.
 */
using System.Collections.Generic;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.Model
{
    public class SparePartStorage
    {
        public string basicType { get; set; }
        public Dictionary<string, object> data { get; set; }
        public List<Dictionary<string, object>> SData { get; set; }
    }
    
}
