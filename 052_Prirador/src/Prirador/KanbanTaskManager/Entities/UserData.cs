using System;
using System.Linq;
using Microsoft.SharePoint;
using System.Runtime.Serialization;
using Prirador.KanbanTaskManager.Helpers;

namespace Prirador.KanbanTaskManager.Entities
{
    /// <summary>
    /// User or group information
    /// </summary>
    [DataContract]
    public class UserData
    {
        /// <summary>
        /// User login
        /// </summary>
        [DataMember(Name = "login")]
        public string login { get; set; }
        /// <summary>
        /// User display name
        /// </summary>
        [DataMember(Name = "name")]
        public string name { get; set; }
        /// <summary>
        /// User id
        /// </summary>
        [DataMember(Name = "id")]
        public int id { get; set; }
        /// <summary>
        /// User email
        /// </summary>
        [DataMember(Name = "email")]
        public string email { get; set; }
        /// <summary>
        /// User avatar url
        /// </summary>
        [DataMember(Name = "image")]
        public string image { get; set; }
        /// <summary>
        /// User profile image
        /// </summary>
        [DataMember(Name = "profileImage")]
        public string profileImage { get; set; }
        /// <summary>
        /// User full login string, principal string
        /// </summary>
        [DataMember(Name = "fullLogin")]
        public string fullLogin { get; set; }
        /// <summary>
        /// Flag showing whether the user is watching the comment 
        /// </summary>
        [DataMember(Name = "isCommentWatcher")]
        public bool isCommentWatcher { get; set; }
        /// <summary>
        /// Флаг, отображающий, перестает ли пользователь видеть комментарий 
        /// </summary>
        [DataMember(Name = "isCommentUnwatcher")]
        public bool isCommentUnwatcher { get; set; }

        /// <summary>
        /// Init
        /// </summary>
        public UserData() { }

        /// <summary>
        /// Whether the UserData is a Security Group
        /// </summary>
        public bool IsGroup
        {
            // Groups and user fields are told apart from users by a marker text in email, compared
            // ignoring case.
            get { return !string.IsNullOrEmpty(email) && email.ToLower() == "Is group".ToLower(); }
        }

        /// <summary>
        /// Whether the UserData is a User Field
        /// </summary>
        public bool IsField
        {
            get { return !string.IsNullOrEmpty(email) && email.ToLower() == "Is field".ToLower(); }
        }

        /// <summary>
        /// Init
        /// </summary>
        /// <param name="user"></param>
        public UserData(SPUser user, string imageFormat, SPWeb web)

        {
            Guard.ThrowIfNull(user, "User");

            name = user.Name;
            fullLogin = user.LoginName;
            // Keeps the text after the last '|', which drops a claims prefix.
            login = user.LoginName.Split('|').Last();
            id = user.ID;
            email = user.Email;
            if (!string.IsNullOrEmpty(imageFormat))
            {
                // imageFormat gets {0}=id, {1}=login and {2}=the part after the last '\\'.
                image = string.Format(imageFormat, id, login, login.Split('\\').Last());
            }
            try
            {
                profileImage = UserProfileHelper.GetPictureUrl(web, user.ID, user.LoginName);
            }
            catch (Exception ex)
            {
                // If the lookup fails, the error message is stored in profileImage in place of a
                // URL.
                profileImage = ex.Message;
            }
        }
        internal static string ExtractLogin(string UserStringValue)
        {
            Guard.ThrowIfNullOrEmpty(UserStringValue, "UserStringValue");

            // Returns the first part before any ';' or '#' character.
            return UserStringValue.Split(";#".ToCharArray(), StringSplitOptions.RemoveEmptyEntries)[0];
        }

        internal static string ToUserString(SPFieldUserValue Value)
        {
            Guard.ThrowIfNull(Value, "Value");

            return FormatUserValue(Value.LookupId, Value.User.LoginName);
        }

        /// <summary>
        /// Writes the same "id;#login" form as lookup strings.
        /// </summary>
        internal static string FormatUserValue(int idValue, string login)
        {
            return String.Format("{0};#{1}", idValue, login);
        }
    }
}
