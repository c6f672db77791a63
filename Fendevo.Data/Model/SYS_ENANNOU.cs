using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Fendevo.Data.Model
{
    /// <summary>
    /// PM - 公告
    /// </summary>
    [Table("SYS_ENANNOU")]
    public class SYS_ENANNOU
    {
    	/// <summary>
    	/// 公告编号
    	/// </summary>
        [Key]
    	public string FBILLNO{get ; set ;}

    	/// <summary>
    	/// 标题

    	/// </summary>
    	public string FNAME{get ; set ;}
    	
    	/// <summary>
    	/// 图片

    	/// </summary>
    	public byte[] FIMAGE{get ; set ;}

    	/// <summary>
    	/// 登录时间

    	/// </summary>
    	public DateTime FCHECKDATE{get ; set ;}
    
        /// <summary>
    	/// 状态 0 - 显示 1 - 不显示
    	/// </summary>
    	public int FSTATUS{get ; set ;}
    }
}
