/*
 * Response model that copies ID, LoginName, Name, Email and Notes from a SharePoint SPUser into a
 * data-contract shape.
 */
using Microsoft.SharePoint;
using System;
using System.Runtime.Serialization;
using Prirador.SharePoint.Activities.v4.Helper;

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.PermissionsProcessing.Response
{
    [DataContract]
    public class SPUserInfoResponseModel
    {
        [DataMember]
        public int ID { get; set; }
        [DataMember]
        public String LoginName { get; set; }
        [DataMember]
        public String Name { get; set; }
        [DataMember]
        public String Email { get; set; }
        [DataMember]
        public String Notes { get; set; }

        public SPUserInfoResponseModel()
        {
        }

        /// <summary>
        /// A null user is accepted: every property keeps its default, so ID is 0 and the four
        /// strings are null.
        /// </summary>
        public SPUserInfoResponseModel(SPUser user)
        {
            if (user != null)
            {
                ID = user.ID;
                LoginName = user.LoginName;
                Name = user.Name;
                Email = user.Email;
                Notes = user.Notes;
            }
        }
    }
}
