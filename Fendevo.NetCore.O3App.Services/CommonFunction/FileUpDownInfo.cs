/*
 * Describes one file transfer and one chunk of it: source and target locations, the chunk bytes
 * with their Offset and IsFirst/IsLast flags, an error flag and message, and the server and
 * credential settings. FileHelper serializes it for uploads and reads DownloadBtye replies into
 * it.
 */
using System.IO;
using ODK.WPF.Helper;

namespace Fendevo.NetCore.O3App.Services.CommonFunction
{
    public class FileUpDownInfo
    {
        public string TargetFileName { get; set; }

        public string TargetFilePath { get; set; }

        public string SourceFilePath { get; set; }

        public string SourceFileName { get; set; }

        /// <summary>
        /// Joins folder and name. The setter splits a full path back into both, so "C:\data\a.txt"
        /// sets the folder "C:\data" and the name "a.txt"; a null or blank value leaves both
        /// unchanged.
        /// </summary>
        public string SourceFullPath
        {
            get
            {
                return Path.Combine(SourceFilePath, SourceFileName);
            }
            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    SourceFilePath = Path.GetDirectoryName(value);
                    SourceFileName = Path.GetFileName(value);
                }
            }
        }
        public string TargetFullPath
        {
            get
            {
                return Path.Combine(TargetFilePath, TargetFileName);
            }
            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    TargetFilePath = Path.GetDirectoryName(value);
                    TargetFileName = Path.GetFileName(value);
                }
            }
        }
        public bool IsFirst { get; set; }

        public bool IsLast { get; set; }

        public byte[] FileContent { get; set; }

        public long Offset { get; set; }

        public bool HasErr { get; set; }

        public string Err { get; set; }

        public UpOrDownType UpType { get; set; }

        public string ServerIP { get; set; }

        public string UserID { get; set; }

        public string Password { get; set; }

        public bool Credentials { get; set; }

        /// <summary>
        /// Paths start as empty strings so that the combined-path getters do not pass null to
        /// Path.Combine.
        /// </summary>
        public FileUpDownInfo()
        {
            UpType = UpOrDownType.WebService;
            Credentials = true;
            TargetFileName = "";
            TargetFilePath = "";
            SourceFilePath = "";
            SourceFileName = "";
        }
    }
}
