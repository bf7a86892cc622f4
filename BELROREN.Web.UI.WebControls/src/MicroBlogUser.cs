/*
 * Holds a user's numeric id, display name, picture path and account as one value, set by the
 * constructor and read back through getter-only properties.
 */
using Microsoft.SharePoint;
using Microsoft.Office.Server.UserProfiles;

namespace BELROREN.Web.UI.WebControls
{
    public class MicroBlogUser
    {
        #region Data fields

        /// <summary>
        /// These fields are protected, so derived classes can change them after construction;
        /// outside callers cannot.
        /// </summary>
        protected int _UserID;
        protected string _UserName;
        protected string _PicturePath;
        protected string _Account;

        #endregion

        #region Properties

        public int UserID { get { return _UserID; } }

        public string UserName { get { return _UserName; } }

        public string PicturePath { get { return _PicturePath; } }

        public string Account { get { return _Account; } }

        #endregion

        /// <summary>
        /// Stores each argument unchecked, so null or empty strings reach the properties unchanged.
        /// </summary>
        public MicroBlogUser(int userId, string userName, string picturePath, string account)
        {
            _UserID = userId;
            _UserName = userName;
            _PicturePath = picturePath;
            _Account = account;
        }
    }
}
