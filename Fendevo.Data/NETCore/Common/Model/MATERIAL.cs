/*
 * Declares an empty model class with only a parameterless constructor.
 */
namespace NETCore.Common.Model
{
   public class MATERIAL
    {

        public MATERIAL()
        { 
        
        }
    }
}
