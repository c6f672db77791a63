/*
 * Resolves the file name against the current working directory once, at construction; each Read
 * re-reads and reparses the whole file, then converts one top-level property to T.
 */
using System.IO;
using Newtonsoft.Json.Linq;

namespace Fendevo.NetCore.O3App.WebApi.Model
{
    /// <summary>
    /// 读取程序目录下的 JSON 文件（文件名不带扩展名）
    /// </summary>
    public class JsonFileHelper
    {
        private readonly string _filePath;

        public JsonFileHelper(string fileName)
        {
            _filePath = Path.Combine(Directory.GetCurrentDirectory(), fileName + ".json");
        }

        /// <summary>
        /// 读取指定节点并转为 T
        /// </summary>
        public T Read<T>(string key)
        {
            JObject json = JObject.Parse(File.ReadAllText(_filePath));
            return json[key].ToObject<T>();
        }
    }
}
