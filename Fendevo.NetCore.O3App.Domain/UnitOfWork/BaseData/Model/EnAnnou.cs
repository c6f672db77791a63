/*
 * Flat request body in which the image, name, content, C_YMD and UID fields all travel as text.
 */
namespace Fendevo.NetCore.O3App.Domain.UnitOfWork.BaseData.Model
{
    /// <summary>
    /// 公告请求体
    /// </summary>
    public class EnAnnou
    {
       
        public string FImageBase64 { get; set; }

        public string FName { get; set; }

        public string FContent { get; set; }

        public string C_YMD { get; set; }

        public string UID { get; set; }
    }
}
