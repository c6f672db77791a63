namespace Fendevo.NetCore.O3App.Services.CommonFunction
{
    /// <summary>
    /// How FileUpDownInfo moves a file; WebService goes through the AP service (APClient).
    /// </summary>
    public enum UpOrDownType
    {
        WebService
    }
}
