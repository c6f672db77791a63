/*
 * Holds one permission record as plain settable properties; nothing here computes HasPermission or
 * reads BitMap.
 */
using System;



namespace Fendevo.Data
{
    /// <summary>
    /// 权限类
    /// </summary>
    public  class PermissionInfo
    {
        public int BitMap { get; set; }

        public string Code { get; set; }

        public bool HasPermission { get; set; }

        public string Key { get; set; }

        public string Name { get; set; }

        public string PrgKey { get; set; }

        public string Type { get; set; }
    }
}
