/*
 * Carries an IsCreateRepair flag, a RepairNote string and SData rows as string-keyed dictionaries.
 */
using System.Collections.Generic;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.Equipment.Model
{
    public class SpotCheckType
    {
        public bool IsCreateRepair { get; set; }
        public string RepairNote { get; set; }
        public List<Dictionary<string, object>> SData { get; set; }
    }
}
