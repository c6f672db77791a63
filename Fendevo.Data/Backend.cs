/*
 * Declares Backend, whose members step by 0x100, and TagParType, numbered 0 to 2.
 */
using System;

namespace Fendevo.Data
{
    public enum Backend 
    {
        MsSql  = 0x100,
        Oracle = 0x200, 
        MySql  = 0x300
    }

    /// <summary>
    /// 数据类型
    /// </summary>
    public enum TagParType
    {
        Number=0,
        String=1,
        Logic=2
    }
}
