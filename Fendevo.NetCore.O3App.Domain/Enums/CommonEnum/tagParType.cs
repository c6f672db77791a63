/*
 * Three value kinds for tagParas; tagParas itself defaults to String.
 */
namespace Fendevo.NetCore.O3App.Domain.Enums.CommonEnum
{
    public enum tagParType
    {
        Number,
        String,
        Logic
    }
}
