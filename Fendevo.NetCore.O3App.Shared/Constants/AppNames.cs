/*
 * Holds the entry assembly's simple name, read once; falls back to this library's assembly when
 * there is no entry assembly.
 */
using System.Reflection;

namespace Fendevo.NetCore.O3App.Shared.Constants
{
    public static class AppNames
    {
        /// <summary>
        /// 本应用名称（入口程序集名）
        /// </summary>
        public static readonly string Self = (Assembly.GetEntryAssembly() ?? typeof(AppNames).Assembly).GetName().Name;
    }
}
