/*
 * Holds one menu tree node with its children in SubMenus; Copy clones a single node's fields.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Fendevo.Data.Model
{
    public class ODKMenu
    {
        public ODKMenu()
        {
            // Created here so a new node's SubMenus is never null and children can be added at
            // once.
            SubMenus = new List<ODKMenu>();
        }
        public string KEY{get;set;}
        public string NAME{get;set;}
        [Key]
        public string ID { get; set; }
        public string MenuType { get; set; }
        public string PrgType { get; set; }
        public string FIMAGE { get; set; }
        public string FASNAME { get; set; }
        public string FWEBBILL { get; set; }
        public string FTYPE { get; set; }
      
        public List<ODKMenu> SubMenus { get; set; }

        public ODKMenu Copy()
        {
            // Built through the constructor, so the clone starts with an empty SubMenus list and
            // none of the source's children.
            return new ODKMenu() { FASNAME = FASNAME, FTYPE = FTYPE, ID = ID, KEY = KEY, MenuType = MenuType, NAME = NAME, PrgType = PrgType ,FIMAGE=FIMAGE,FWEBBILL=FWEBBILL};
        }
    }
}
