using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace Fendevo.Data.Model
{
    /// <summary>
    /// 登录用户
    /// </summary>
    public class SYS_LOGINUSER
    {
        /// <summary>
        /// 用户账号
        /// </summary>
        [Key]
        public string USER_ID { get; set; }
        /// <summary>
        /// 用户名
        /// </summary>
        public string USER_NAME { get; set; }
        /// <summary>
        /// 用户密码
        /// </summary>
        public string PR_PASSWORD { get; set; }

        /// <summary>
        /// 是否删除
        /// </summary>
        public Boolean FDELETED { get; set; }

        /// <summary>
        /// Returns the decrypted password; PR_PASSWORD holds only the encrypted form. ToStringEx is
        /// applied first so the stored value passes through it before decryption.
        /// </summary>
        public string GetPassWord()
        {
            return SymmetricMethod.Decrypt(TypeExtend.ToStringEx(PR_PASSWORD));
        }
    }
}
