/*
 * Supplies the web part's settings editor panel under a fixed ID and title, creating its child
 * controls after the base class applies or syncs changes.
 */
using Microsoft.SharePoint.WebControls;
using System.Web.UI.WebControls;
using System.Web.UI;

namespace MicroBlogPlus
{
    public class MicroBlogEditor : BELROREN.Web.UI.WebControls.MicroBlogEditorBase
    {
        public MicroBlogEditor() {
            this.ID = "MBEditor";
            this.Title = "MicroBlog Identifier";            
        }

        public override bool ApplyChanges()
        {
            base.ApplyChanges();
            EnsureChildControls();
            // Reports success whatever the base call returned.
            return true;
        }

        public override void SyncChanges() {
            base.SyncChanges();
            EnsureChildControls();
        }

        
    }
}
