namespace Fendevo.NetCore.O3App.Services.CommonFunction
{
    /// <summary>
    /// Result of FileHelper.WebUpLoadFile: the two paths of the transfer and, on failure, HasErr
    /// with the reason in Err.
    /// </summary>
    public class DownloadErr
    {
        public string UpFilePath { get; set; }

        public string SourceFilePath { get; set; }

        public bool HasErr { get; set; }

        public string Err { get; set; }
    }
}
