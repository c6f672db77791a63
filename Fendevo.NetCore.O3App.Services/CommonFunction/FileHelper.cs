/*
 * Moves files between the local disk and the AP web service in 512000-byte chunks, using an
 * APClient aimed at FileUpDownInfo.ServerIP or, when that is empty, at the configured default
 * server. A download asks GetFileInfo for the file length, requests each chunk with DownloadBtye,
 * writes the chunks into a ".temp" file beside the target and then moves that file onto the target
 * name. An upload reads the local file in order and posts each chunk through UploadFileByte,
 * marking the first and last one, and reports problems through a DownloadErr instead of throwing.
 */
using System;
using System.Linq;

using System.IO;
using Fendevo.NetCore.O3App.Domain;
using ODK.WPF.Helper;

namespace Fendevo.NetCore.O3App.Services.CommonFunction
{
    public static class FileHelper
    {
        public static void WebDownLoadFile(FileUpDownInfo upFileInfo)
        {
            APClient webSvcClient;
            if (!string.IsNullOrEmpty(upFileInfo.ServerIP))
                webSvcClient = new APClient(upFileInfo.ServerIP);
            else
                webSvcClient = new APClient();

            // Chunk size for each DownloadBtye request; it also fixes the number of requests
            // worked out below.
            int iFileBufferSize = 512000;
            bool blnStop = false;

            string serverfilepath = upFileInfo.SourceFilePath;
            string serverfilename = upFileInfo.SourceFileName;
            string localfilepath = upFileInfo.TargetFilePath;
            string localfilename = upFileInfo.TargetFileName;
            string localfile = Path.Combine(localfilepath, localfilename);

            try
            {
                // Creates the target folder, including any missing parent folders, before anything
                // is written.
                DirectoryInfo uploadDirInfo = new DirectoryInfo(localfilepath);
                if (!uploadDirInfo.Exists)
                    uploadDirInfo.Create();

                // The reply is "key=value;" text. A reply containing "失败:" or "Error:" skips the
                // download without writing a file and is thrown as an O3AppException.
                string fileInfoReply = webSvcClient.Service.GetFileInfo(serverfilepath, serverfilename);

                if (!fileInfoReply.Contains("失败:") && !fileInfoReply.Contains("Error:"))
                {
                    long iFileLength = 0;
                    // Looks for a "filelength" entry, matched without regard to case, in a reply
                    // such as "FileLength=1200000;". Parts that do not split into exactly one key
                    // and one value are ignored, and if no length is found it stays 0.
                    var infos = fileInfoReply.Split(';');

                    foreach (var s in infos)
                    {
                        if (s.Length > 0)
                        {
                            var temp = s.Trim('\r').Split('=');
                            if (temp.Length == 2)
                            {
                                if (temp[0].ToLower() == "filelength")
                                    iFileLength = TypeExtend.ToInt64(temp[1]);
                            }
                        }
                    }

                    //文件长度
                    long iCountNum = iFileLength / iFileBufferSize + 1;  //循环次数

                    // The chunk count is length / 512000 + 1, so 1200000 bytes gives 3 requests at
                    // offsets 0, 512000 and 1024000, and a length of 0 still gives one request.
                    // Data goes to a ".temp" file opened with FileMode.Create, which truncates any
                    // earlier temp file, so the target is replaced only after the loop.
                    var tempFile = localfilename + ".temp";
                    var tempFilePath = Path.Combine(localfilepath, tempFile);

                    using (FileStream stm = File.Open(tempFilePath, FileMode.Create))
                    {
                        for (long i = 0; i < iCountNum; i++)
                        {
                            if (blnStop)
                                break;

                            long lOffset = (long)i * iFileBufferSize;      //偏移量

                            // The reply is text deserialized into a FileUpDownInfo; a reply with
                            // HasErr set ends the loop.
                            FileUpDownInfo ret = webSvcClient.Service.DownloadBtye(serverfilepath, serverfilename, lOffset, TypeExtend.ToInt(iFileBufferSize)).DeserializeObject<FileUpDownInfo>();

                            if (ret.HasErr)
                                break;

                            byte[] fileBuffer = ret.FileContent;
                            // The whole returned buffer is written, so the server's reply sets the
                            // amount written per chunk, not iFileBufferSize.
                            stm.Write(fileBuffer, 0, fileBuffer.Length);

                            int iPos;
                            if (iCountNum > 0)
                            {
                                iPos = (int)decimal.Floor((decimal)i / ((decimal)iCountNum * 1) * 100);
                            }
                            else
                                iPos = 100;

                            if (iPos > 100)
                                iPos = 100;
                        }

                        stm.Flush();
                        stm.Close();

                        // File.Move does not overwrite, so an existing target is deleted first.
                        if (File.Exists(localfile))
                            File.Delete(localfile);

                        File.Move(tempFilePath, localfile);
                    }
                }
                else
                    throw new O3AppException(fileInfoReply);
            }
            catch (Exception e)
            {
                throw e;
            }
        }


        /// <summary>
        /// Returns a DownloadErr carrying the source and target paths. HasErr and Err are set for a
        /// missing local file or for the first non-empty reply from UploadFileByte, and the
        /// remaining chunks are then not sent.
        /// </summary>
        public static DownloadErr WebUpLoadFile(FileUpDownInfo upFileInfo)
        {
            DownloadErr downloadErr = new DownloadErr();
            bool blnStop = false;

            string localfilepath = upFileInfo.SourceFilePath;
            string localfilename = upFileInfo.SourceFileName;
            string localfile = Path.Combine(localfilepath, localfilename);

            try
            {
                int iFileBufferSize = 512000;

                downloadErr.UpFilePath = upFileInfo.TargetFullPath;
                downloadErr.SourceFilePath = upFileInfo.SourceFullPath;

                var fsInfo = new FileInfo(localfile);

                // A missing file is reported in the result without creating a client or contacting
                // the server.
                if (fsInfo == null || !fsInfo.Exists)
                {
                    downloadErr.HasErr = true;
                    downloadErr.Err = string.Format("文件{0}不存在!!!", localfile);
                }
                else
                {
                    APClient webSvcClient;
                    if (!string.IsNullOrEmpty(upFileInfo.ServerIP))
                        webSvcClient = new APClient(upFileInfo.ServerIP);
                    else
                        webSvcClient = new APClient();

                    using (FileStream stm = fsInfo.OpenRead())
                    {
                        int iPos;
                        bool success = false;
                        bool isFirst = true;
                        stm.Position = 0;

                        while (!blnStop)
                        {
                            // The unread byte count decides the chunk: more than 512000 sends a
                            // full chunk, otherwise the remainder goes as the last one. For
                            // 1200000 bytes this sends 512000, 512000 and 176000 bytes with Offset
                            // 512000, 1024000 and 1200000, because Offset is the stream position
                            // after the read, the end of the chunk. A file of 512000 bytes or
                            // fewer, including an empty one, goes in a single request with both
                            // IsFirst and IsLast true.
                            long leng = stm.Length - stm.Position;

                            if (leng > iFileBufferSize)
                            {
                                var fileContent = new byte[iFileBufferSize];
                                // The same upFileInfo instance is changed and serialized again for
                                // each chunk, so its paths, server and credential fields travel
                                // with every request.
                                upFileInfo.IsFirst = isFirst;
                                upFileInfo.IsLast = false;
                                stm.Read(fileContent, 0, (int)iFileBufferSize);
                                upFileInfo.FileContent = fileContent;
                                upFileInfo.Offset = stm.Position;

                                var err = webSvcClient.Service.UploadFileByte(upFileInfo.SerializeObject());

                                if (!string.IsNullOrEmpty(err))
                                {
                                    downloadErr.HasErr = true;
                                    downloadErr.Err = err;
                                    break;
                                }
                            }
                            else
                            {
                                var fileContent = new byte[leng];
                                upFileInfo.IsFirst = isFirst;
                                upFileInfo.IsLast = true;
                                stm.Read(fileContent, 0, (int)leng);
                                upFileInfo.FileContent = fileContent;
                                upFileInfo.Offset = stm.Position;

                                var err = webSvcClient.Service.UploadFileByte(upFileInfo.SerializeObject());

                                if (!string.IsNullOrEmpty(err))
                                {
                                    downloadErr.HasErr = true;
                                    downloadErr.Err = err;
                                    break;
                                }

                                success = true;
                            }

                            //文件长度
                            if (stm.Length > 0)
                                iPos = (int)decimal.Floor((decimal)stm.Position / ((decimal)stm.Length * 1) * 100);
                            else
                                iPos = 100;

                            if (iPos > 100)
                                iPos = 100;

                            // Cleared after the first pass, so only the first request carries
                            // IsFirst.
                            isFirst = false;

                            // Ends the loop once the last chunk has been accepted.
                            if (success)
                                break;
                        }

                        stm.Close();
                    }
                }

                return downloadErr;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

    }
}
