/*
 * Plain data shapes for asset inventory: inventory bills, individual assets with model and
 * quantity, a bare bill number, and a Temporary record that carries rows as a list of string-keyed
 * dictionaries.
 */
using System.Collections.Generic;

namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.Assets.Model
{
    public class GetAssetInventory
    {
        public string FINTERID { get; set; }
        public string FBILLNO { get; set; }
        public string FNAME { get; set; }
        /// <summary>
        /// Typed as object, so it can hold whatever value the mapper or serializer supplies.
        /// </summary>
        public object Deposit { get; set; }
    }


    public class GetAssets
    {
        public string FINTERID { get; set; }
        public string FNUMBER { get; set; }
        public string FNAME { get; set; }
        public string FMODEL { get; set; }
        public decimal FNUM { get; set; }
    }

    public class Inventory
    {
        public string FBILLNO { get; set; }
    }

    public class Temporary
    {
        public int basicType { get; set; }
        public string FINTERID { get; set; }
        public string FBILLNO { get; set; }
        public List<Dictionary<string , object>> SData { get; set; }
    }
}
