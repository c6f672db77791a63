using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Fendevo.Data.Model
{
    /// <summary>
    /// PM - 组织表
    /// </summary>
    [Table("SYS_ORGSTRUCTURE")]
    public class SYS_ORGSTRUCTURE
    {
    	/// <summary>
    	/// 组织编号
    	/// </summary>
        [Key]
    	public string FINTERID{get ; set ;}

    	/// <summary>
    	/// 组织代码

    	/// </summary>
    	public string FNUMBER{get ; set ;}

    	/// <summary>
    	/// 组织名称

    	/// </summary>
    	public string FNAME{get ; set ;}
    }
}
