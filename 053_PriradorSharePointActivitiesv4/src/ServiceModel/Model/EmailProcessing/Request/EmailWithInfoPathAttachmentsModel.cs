/*
 * Request for sending an email that carries InfoPath form data. Each property is serialized under
 * the lower-case wire name in its DataMember attribute, such as site_URL for CurrentSiteURL.
 * Validate first checks the site URL, the To list, the fields and the form, then replaces six
 * string properties with their ClearString results.
 */
#region

using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Prirador.SharePoint.Activities.v4.Helper;

#endregion

namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model.EmailProcessing.Request
{
    [DataContract]
    public class EmailWithInfoPathAttachmentsModel : IRequestData
    {
        [DataMember(Name = "site_URL")]
        public string CurrentSiteURL { get; set; }

        [DataMember(Name = "target_list")]
        public string TargetList { get; set; }

        [DataMember(Name = "body")]
        public string Body { get; set; }

        [DataMember(Name = "to")]
        public Collection<string> To { get; set; }

        [DataMember(Name = "cc")]
        public Collection<string> CC { get; set; }

        [DataMember(Name = "subject")]
        public string Subject { get; set; }

        [DataMember(Name = "from")]
        public string From { get; set; }

        /// <summary>
        /// Serialized under the name bbc, so a payload must use that key to fill BBC.
        /// </summary>
        [DataMember(Name = "bbc")]
        public Collection<string> BBC { get; set; }

        [DataMember(Name = "fields")]
        public string Fields { get; set; }

        [DataMember(Name = "form")]
        public string Form { get; set; }

        /// <summary>
        ///     Checks if all data are correct
        /// </summary>
        public void Validate()
        {
            Validation.NotNullOrEmpty(CurrentSiteURL, "Current Site URL");
            Validation.NotNullOrCountMoreZero(To, "To");
            Validation.NotNullOrEmpty(Fields, "InfoPath Form fields");
            Validation.NotNullOrEmpty(Form, "InfoPath form");

            // Body, CC and BBC are neither checked nor passed through ClearString. Form and Fields
            // are cleared only after their emptiness checks above.
            CurrentSiteURL = Validation.ClearString(CurrentSiteURL);

            TargetList = Validation.ClearString(TargetList);
            Subject = Validation.ClearString(Subject);
            From = Validation.ClearString(From);
            Form = Validation.ClearString(Form);
            Fields = Validation.ClearString(Fields);
        }
    }
}
