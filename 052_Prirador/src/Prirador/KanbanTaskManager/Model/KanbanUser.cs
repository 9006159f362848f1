/*
 * Three plain data holders for user information, with no logic beyond storing values. KanbanUser
 * holds a board user's numeric id, display name, short and full login, and email.
 * SharePointProcessQueryUser holds the result of resolving a user name, including whether it
 * resolved, its provider, any alternative matches, and a UserEntityData with contact and account
 * details. The properties only read and write their backing fields, so any check on values must
 * happen in the code that fills them.
 */
using System;

namespace Prirador.KanbanTaskManager.Model
{
    /// <summary>
    /// Property names are lower-case, so a serializer that uses member names writes keys such as id
    /// and fullLogin as they are.
    /// </summary>
    public class KanbanUser
    {
        int _id;
        /// <summary>
        /// login and fullLogin are stored separately. Nothing here derives one from the other or
        /// keeps the two consistent.
        /// </summary>
        string _name, _login, _fullLogin, _email;
        public int id
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }
        public string name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }
        public string login
        {
            get
            {
                return _login;
            }
            set
            {
                _login = value;
            }
        }
        public string fullLogin
        {
            get
            {
                return _fullLogin;
            }
            set
            {
                _fullLogin = value;
            }
        }
        public string email
        {
            get
            {
                return _email;
            }
            set
            {
                _email = value;
            }
        }
    }

    /// <summary>
    /// Property names follow the Pascal-case keys of a name-resolution result, so a serializer that
    /// maps by member name can fill this class directly.
    /// </summary>
    public class SharePointProcessQueryUser
    {
        /// <summary>
        /// pdName backs ProviderDisplayName and pName backs ProviderName. Keep the two pairs
        /// straight when renaming.
        /// </summary>
        string key, description, displayText, entityType, pdName, pName;
        /// <summary>
        /// IsResolved defaults to false until it is set. When it is false, MultipleMatches may
        /// carry the candidate entries.
        /// </summary>
        bool isResolved;
        UserEntityData entityData;
        /// <summary>
        /// The untyped object array accepts any shape of candidate entry. The class does not
        /// convert or check the entries.
        /// </summary>
        System.Object[] multiMatches;

        public string Key
        {
            get
            {
                return key;
            }
            set
            {
                key = value;
            }
        }

        public string Description
        {
            get
            {
                return description;
            }
            set
            {
                description = value;
            }
        }

        public string DisplayText
        {
            get
            {
                return displayText;
            }
            set
            {
                displayText = value;
            }
        }

        public string EntityType
        {
            get
            {
                return entityType;
            }
            set
            {
                entityType = value;
            }
        }

        public string ProviderDisplayName
        {
            get
            {
                return pdName;
            }
            set
            {
                pdName = value;
            }
        }

        public string ProviderName
        {
            get
            {
                return pName;
            }
            set
            {
                pName = value;
            }
        }

        public bool IsResolved
        {
            get
            {
                return isResolved;
            }
            set
            {
                isResolved = value;
            }
        }
        /// <summary>
        /// This nested object carries the contact and account fields of the resolved user. It is
        /// null unless it is assigned.
        /// </summary>
        public UserEntityData EntityData
        {
            get
            {
                return entityData;
            }
            set
            {
                entityData = value;
            }
        }
        public object[] MultipleMatches
        {
            get
            {
                return multiMatches;
            }
            set
            {
                multiMatches = value;
            }
        }
    }

    /// <summary>
    /// Extra details of a resolved user. Every value is kept as a string, including the user id.
    /// </summary>
    public class UserEntityData
    {
        string title, email, mobilePhone, principalType, sipAddress, department, spUserId, accountName;
        public string Title
        {
            get
            {
                return title;
            }
            set
            {
                title = value;
            }
        }
        public string Email
        {
            get
            {
                return email;
            }
            set
            {
                email = value;
            }
        }
        public string MobilePhone
        {
            get
            {
                return mobilePhone;
            }
            set
            {
                mobilePhone = value;
            }
        }
        public string PrincipalType
        {
            get
            {
                return principalType;
            }
            set
            {
                principalType = value;
            }
        }
        public string SIPAddress
        {
            get
            {
                return sipAddress;
            }
            set
            {
                sipAddress = value;
            }
        }
        public string Department
        {
            get
            {
                return department;
            }
            set
            {
                department = value;
            }
        }
        /// <summary>
        /// The user id is a string here, so callers must parse it before comparing it with an
        /// integer id such as KanbanUser.id.
        /// </summary>
        public string SPUserID
        {
            get
            {
                return spUserId;
            }
            set
            {
                spUserId = value;
            }
        }
        public string AccountName
        {
            get
            {
                return accountName;
            }
            set
            {
                accountName = value;
            }
        }
    }
}
