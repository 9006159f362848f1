/*
 * Form field kinds are numbered implicitly from 0, so Unknown is the default; they are not flags,
 * so values do not combine.
 */
using System;

namespace Prirador.SharePoint.AlertSendJob.Net.Xmpp.X
{
    // source: Data Forms, http://www.ietf.org/internet-drafts/draft-ietf-xmpp-xep-0004-07.txt
    public enum FieldType
    {
        Unknown,
        Boolean,
        Fixed,
        Hidden,
        JidMulti,
        JidSingle,
        ListMulti,
        ListSingle,
        TextMulti,
        TextPrivate,
        TextSingle,
    }
}
