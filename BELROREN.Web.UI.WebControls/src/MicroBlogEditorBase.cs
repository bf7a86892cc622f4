/*
 * Builds the edit panel for a micro blog web part: a fixed notice, a title label, one text box for
 * the first identifier and a spacer, in that order. SyncChanges fills the box from the part's
 * Identifier1Template. If that is empty, it fills the box with a fresh GUID and a red border
 * instead. ApplyChanges writes the box's text back to the part. Both call EnsureChildControls
 * first, so the box is already in the control tree before its Text is read or set.
 */
using System.Web.UI.WebControls;

namespace BELROREN.Web.UI.WebControls {
    public class MicroBlogEditorBase: System.Web.UI.WebControls.WebParts.EditorPart {
        protected TextBox TxtIdentifer1 = new TextBox();
        
        protected override void CreateChildControls() {
            this.Controls.Add(new System.Web.UI.LiteralControl("<span style=\"color: #000000;\">© 2014</span> CyvaLix - Version 2.2.2<br>Reload page after changes are made.<br>&nbsp;<br>"));
            CreateTitle("Micro Blog Identifier","");
            CreateIdentifier1();
            CreateSpacer();
            base.CreateChildControls();
        }

        protected void CreateIdentifier1() {
            this.Controls.Add(TxtIdentifer1);
        }

        protected void CreateTitle(string title, string description) {
            string titleHtml = "<span style=\"color: #000000;\"";
            if (!string.IsNullOrEmpty(description))
            {
                // The description goes into a tooltip attribute only when given. The call in
                // CreateChildControls passes "", so that title span has no tooltip.
                titleHtml = titleHtml + " title=\""+ description + "\"";
            }
            titleHtml = titleHtml + ">" + title + ":</span><br>";
            this.Controls.Add(new System.Web.UI.LiteralControl(titleHtml));
        }

        protected void CreateSpacer() {
            this.Controls.Add(new System.Web.UI.LiteralControl("<br>&nbsp;<br>"));
        }

        public override bool ApplyChanges() {
            this.EnsureChildControls();
            if (WebPartToEdit != null) {
                // WebPartToEdit is cast directly, so editing any part that is not a
                // MicroBlogWebPart throws here. Otherwise the method returns true.
                MicroBlogWebPart targetPart = (MicroBlogWebPart)WebPartToEdit;
                targetPart.Identifier1Template = this.TxtIdentifer1.Text;
            }
            return true;
        }

        public override void SyncChanges() {
            this.EnsureChildControls();
            if (WebPartToEdit != null)  {
                MicroBlogWebPart targetPart = (MicroBlogWebPart)WebPartToEdit;
                // An empty template gets a newly generated GUID, so the editor never shows a blank
                // identifier. The red border marks that the value was generated rather than read
                // from the part.
                if (string.IsNullOrEmpty(targetPart.Identifier1Template)) {
                    this.TxtIdentifer1.BorderColor = System.Drawing.Color.Red;
                    this.TxtIdentifer1.Text = System.Guid.NewGuid().ToString();
                } else {
                    this.TxtIdentifer1.Text = targetPart.Identifier1Template;
                }
            }
        }
    }
}
