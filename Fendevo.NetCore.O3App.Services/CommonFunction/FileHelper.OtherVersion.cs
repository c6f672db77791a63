/*
 * Moves files between this machine and the AP web service in 512000-byte chunks. Each transfer
 * uses an APClient aimed at FileUpDownInfo.ServerIP when that is set, and at the configured
 * default server otherwise. A download asks the service for the file's metadata, requests chunks
 * by offset, and writes them into a '.temp' file that replaces the target once the loop ends. An
 * upload reads the local file in order and sends each chunk as a serialized FileUpDownInfo flagged
 * with IsFirst, IsLast and Offset, stopping at the first non-empty reply. FileUpDownInfo serves as
 * both the caller's request and the per-chunk message.
 */
using Fendevo.NetCore.O3App.Domain;
using ODK.WPF.Helper;
using System;
using System.IO;
using System.Linq;

namespace Fendevo.NetCore.O3App.Services.CommonFunction
{
    /// <summary>
    /// 文件传输助手方法
    /// </summary>
    public static class FileHelper
    {
        /// <summary>
        /// 根据WebService下载文件
        /// </summary>
        /// <param name="upFileInfo"></param>
        public static void WebDownLoadFile(FileUpDownInfo upFileInfo)
        {

            // A ServerIP goes through the URL constructor, so a bare host is completed with a
            // scheme and the service path.
            APClient client;
            if (!string.IsNullOrEmpty(upFileInfo.ServerIP))
            {
                client = new APClient(upFileInfo.ServerIP);
            }
            else
            {
                client = new APClient();
            }
            // Chunk size in bytes; it is also sent to the service as the length of each
            // DownloadBtye request.
            Int64 dowlSize = 512000;
            bool IsError = false;
            string SourceFilePath = upFileInfo.SourceFilePath;
            string SourceFileName = upFileInfo.SourceFileName;

            string TargetFilePath = upFileInfo.TargetFilePath;

            string TargetFileName = upFileInfo.TargetFileName;
            string targetfile = Path.Combine(TargetFilePath, TargetFileName);
            try
            {
                // DirectoryInfo.Create also creates any missing parent folders of the target path.
                System.IO.DirectoryInfo dDir = new System.IO.DirectoryInfo(TargetFilePath);
                if (!dDir.Exists) { dDir.Create(); }
                //Get FileInfo From WebServer
                string Result = client.Service.GetFileInfo(SourceFilePath, SourceFileName);

                // A reply containing "失败:" or "Error:" is thrown as an O3AppException without
                // writing a file.
                if (Result.Contains("失败:") || Result.Contains("Error:")) { throw new O3AppException(Result); }

                // The info reply is read as semicolon-separated name=value pairs. Only a pair
                // named 'filelength', in any letter case, is used, so a reply without one leaves
                // the length at 0.
                Int64 FileLength = 0;
                string[] ResultDetail = Result.Split(';');
                for (int i = 0; i < ResultDetail.Length; i++)
                {
                    if (ResultDetail[i].Length > 0)
                    {
                        // Carriage returns at either end of a pair are trimmed; a pair with no '='
                        // or with more than one is skipped.
                        String[] varInfo = ResultDetail[i].Trim('\r').Split('=');
                        if (varInfo.Length == 2)
                        {
                            if (varInfo[0].ToLower() == "filelength")
                            {
                                FileLength = varInfo[1].ToInt64();
                            }
                        }
                    }
                }
                // Example: 1200000 bytes gives 1200000 / 512000 + 1 = 3 requests, at offsets 0,
                // 512000 and 1024000. A length of 0 still makes one request, and an exact multiple
                // such as 1024000 also gives 3, the last starting at the end of the data.
                Int64 count = FileLength / dowlSize + 1; //包含头
                // Chunks go to a side file so the existing target is replaced only after the loop;
                // FileMode.Create empties any temp file left from an earlier run.
                string tmpTargetFileName = TargetFileName + ".temp";
                string FullTargetFileNme = Path.Combine(TargetFilePath, tmpTargetFileName);
                using (FileStream fs2 = System.IO.File.Open(FullTargetFileNme, System.IO.FileMode.Create))
                {
                    Int64 beginPos = 0;
                    while (beginPos < count && !IsError)
                    {
                        // The offset is the chunk index times the chunk size; each reply is a
                        // serialized FileUpDownInfo whose FileContent holds the bytes.
                        Int64 pos = beginPos * dowlSize;
                        String fileInfo = client.Service.DownloadBtye(SourceFilePath, SourceFileName, pos, dowlSize.ToInt());
                        FileUpDownInfo fileInfoDetail = PublicFunction.DeserializeObject<FileUpDownInfo>(fileInfo);
                        // An error reply only ends the loop; the steps after it still run, so the
                        // chunks written so far are moved to the target name.
                        if (fileInfoDetail.HasErr)
                        {
                            break;
                        }
                        Byte[] b = fileInfoDetail.FileContent;
                        fs2.Write(b, 0, b.Length);//写入fs文件

                        int percent22;
                        if (count > 0)
                            percent22 = decimal.Floor((beginPos / (count * 1.0m)) * 100).ToInt(); //临时当前百分比
                        else
                            percent22 = 100;
                        if (percent22 > 100)
                            percent22 = 100;

                        beginPos = beginPos + 1;

                    }
                    // The stream is closed so the temp file is no longer held open before the
                    // move. File.Move throws when the destination exists, which is why any old
                    // target is deleted first.
                    fs2.Flush();
                    fs2.Close();
                    if (System.IO.File.Exists(targetfile))
                    {
                        System.IO.File.Delete(targetfile);
                    }
                    System.IO.File.Move(FullTargetFileNme, targetfile);

                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// 根据WebService上传文件
        /// </summary>
        /// <param name="upFileInfo"></param>
        public static DownloadErr WebUpLoadFile(FileUpDownInfo upFileInfo)
        {
            // The result carries both full paths so the caller can tell which file a reported
            // error belongs to.
            DownloadErr result = new DownloadErr();
            bool isErr = false;

            string SourceFilePath = upFileInfo.SourceFilePath;
            string SourceFileName = upFileInfo.SourceFileName;
            string FileName = Path.Combine(SourceFilePath, SourceFileName);
            try
            {
                Int64 dowlSize = 512000;
                Int64 tmpSize = 0;
                result.UpFilePath = upFileInfo.TargetFullPath;
                result.SourceFilePath = upFileInfo.SourceFullPath;
                FileInfo fi = new FileInfo(FileName);
                // A missing local file is reported in the result without contacting any server.
                if (fi == null || !fi.Exists)
                {
                    result.HasErr = true;
                    result.Err = string.Format("文件{0}不存在!!!", FileName);
                    return result;
                }
                APClient client;
                if (!string.IsNullOrEmpty(upFileInfo.ServerIP))
                {
                    client = new APClient(upFileInfo.ServerIP);
                }
                else
                {
                    client = new APClient();
                }
                // Each pass sends one chunk: a full 512000-byte chunk while more than that
                // remains, then the rest as the final chunk. Example: 1100000 bytes go as 512000,
                // 512000 and 76000, with Offset 512000, 1024000 and 1100000. A file of exactly
                // 1024000 bytes ends on its second chunk, and an empty file goes as one empty
                // chunk with IsFirst and IsLast both true.
                using (System.IO.FileStream fs = fi.OpenRead())
                {
                    bool isLast = false;
                    bool isFirst = true;
                    fs.Position = 0;
                    while (!isErr)
                    {
                        Int64 TmpLeft = fs.Length - fs.Position;
                        if (TmpLeft > dowlSize)
                        {
                            Byte[] b = new Byte[dowlSize];
                            // The caller's upFileInfo object is itself changed and reserialized
                            // for every chunk, so after the call it holds the last chunk's flags
                            // and bytes.
                            upFileInfo.IsFirst = isFirst;
                            upFileInfo.IsLast = false;
                            fs.Read(b, 0, (int)dowlSize);
                            upFileInfo.FileContent = b;
                            // Offset is the stream position after the read, so it marks the end of
                            // this chunk, not its start.
                            upFileInfo.Offset = fs.Position;
                            // An empty reply means the chunk was accepted; any other text becomes
                            // the result's error and ends the upload.
                            String fileInfo = client.Service.UploadFileByte(PublicFunction.SerializeObject(upFileInfo));
                            // 错误处理!
                            if (!string.IsNullOrEmpty(fileInfo))
                            {
                                result.HasErr = true;
                                result.Err = fileInfo;
                                break;
                            }
                        }
                        else
                        {
                            Byte[] b = new Byte[TmpLeft];
                            upFileInfo.IsFirst = isFirst;
                            upFileInfo.IsLast = true;
                            fs.Read(b, 0, (int)TmpLeft);
                            upFileInfo.FileContent = b;
                            upFileInfo.Offset = fs.Position;
                            String fileInfo = client.Service.UploadFileByte(PublicFunction.SerializeObject(upFileInfo));
                            // 错误处理!
                            if (!string.IsNullOrEmpty(fileInfo))
                            {
                                result.HasErr = true;
                                result.Err = fileInfo;
                                break;
                            }
                            // Set only after the final chunk is accepted, so the loop ends at the
                            // break below.
                            isLast = true;
                        }
                        if (fs.Length > 0)
                            tmpSize = decimal.Floor((fs.Position / (fs.Length * 1.0m)) * 100).ToInt(); //临时当前百分比
                        else
                            tmpSize = 100;
                        if (tmpSize > 100)
                            tmpSize = 100;
                        // Cleared after the first pass, so only the first chunk carries IsFirst.
                        isFirst = false;
                        if (isLast)
                        {
                            break;
                        }
                    }
                    fs.Close();
                }
                return result;

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }

    /// <summary>
    /// 文件上下载传输对象
    /// </summary>
    public class FileUpDownInfo
    {
        /// <summary>
        /// 目标文件名
        /// </summary>
        public string TargetFileName { get; set; }
        /// <summary>
        /// 目标文件目录
        /// </summary>
        public string TargetFilePath { get; set; }
        /// <summary>
        /// 服务器文件路径
        /// </summary>
        public string SourceFilePath { get; set; }
        /// <summary>
        /// 服务器文件名
        /// </summary>
        public string SourceFileName { get; set; }
        /// <summary>
        /// 服务器文件路径+文件名
        /// </summary>
        public string SourceFullPath
        {
            // Path.Combine throws on a null part; the constructor's empty-string defaults prevent
            // that.
            get
            {
                return Path.Combine(SourceFilePath, SourceFileName);
            }
            // Splits a full path into directory and file name, so 'D:\data\a.txt' becomes
            // 'D:\data' and 'a.txt'; a null or whitespace value leaves both parts unchanged.
            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    SourceFilePath = Path.GetDirectoryName(value);
                    SourceFileName = Path.GetFileName(value);
                }
            }
        }
        /// <summary>
        /// 目标文件路径+文件名
        /// </summary>
        public string TargetFullPath
        {
            get
            {
                return Path.Combine(TargetFilePath, TargetFileName);
            }
            // Same split as SourceFullPath, applied to the target folder and file name.
            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    TargetFilePath = Path.GetDirectoryName(value);
                    TargetFileName = Path.GetFileName(value);
                }
            }
        }

        /// <summary>
        /// 是否第一次上传文件,用于判断是否第一次上传文件 上传第一次删除对应文件 IsLast 表示当前是否最后一次传输 
        /// 如果是最后一次传输 上传完之后执行判断是否覆盖
        /// </summary>
        public bool IsFirst { get; set; }
        /// <summary>
        /// 是否最后一块
        /// </summary>
        public bool IsLast { get; set; }
        /// <summary>
        /// 传输文件内容
        /// </summary>
        public Byte[] FileContent { get; set; }
        /// <summary>
        /// 上传开始位置
        /// </summary>
        public Int64 Offset { get; set; }
        /// <summary>
        /// 是否出错
        /// </summary>
        public bool HasErr { get; set; }
        /// <summary>
        /// 出错原因
        /// </summary>
        public string Err { get; set; }
        /// <summary>
        /// 文件上下传类型
        /// </summary>
        public UpOrDownType UpType { get; set; }
        /// <summary>
        /// IP 上下传服务器 IP
        /// </summary>
        public string ServerIP { get; set; }
        /// <summary>
        /// 服务器用户名
        /// </summary>
        public string UserID { get; set; }
        /// <summary>
        /// 服务器密码
        /// </summary>
        public string Password { get; set; }
        /// <summary>
        /// 是否需要服务器身份验证
        /// </summary>
        public bool Credentials { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        public FileUpDownInfo()
        {
            // Defaults to a web-service transfer with the Credentials flag on, and sets every path
            // part to an empty string so the full-path getters return "" instead of throwing.
            UpType = UpOrDownType.WebService;
            Credentials = true;
            TargetFileName = "";
            TargetFilePath = "";
            SourceFilePath = "";
            SourceFileName = "";

        }
    }
}
