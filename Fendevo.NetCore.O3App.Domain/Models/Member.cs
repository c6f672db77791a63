/*
 * EntityInt64-derived record with Name and BirtyDay properties.
 */
using System;

namespace Fendevo.NetCore.O3App.Domain.Models
{
    public class Member:EntityInt64
    {
        public string Name { get; set; }

        public DateTime BirtyDay { get; set; }
    }
}
