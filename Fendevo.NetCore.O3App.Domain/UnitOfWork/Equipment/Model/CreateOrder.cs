/*
 * Holds a basicType string and a list of string-keyed repair rows.
 */
using System.Collections.Generic;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.Model
{
    public class CreateOrder
    {
        public string basicType { get; set; }
        public List<Dictionary<string, object>> repair { get; set; }
    }
}
