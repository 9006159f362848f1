// Stand-in for the SharePoint claims member part 015 (AD User Create & Clone) calls: a Windows account name as a
// claim. In memory. Not SharePoint.
namespace Microsoft.SharePoint.Administration.Claims
{
    public enum SPIdentifierTypes { Undefined = 0, WindowsSamAccountName = 1, WindowsUserPrincipalName = 2, FormsUser = 3, EncodedClaim = 4 }

    public partial class SPClaimProviderManager
    {
        public SPClaim ConvertIdentifierToClaim(string identifier, SPIdentifierTypes identifierType) { return new SPClaim(identifier); }
    }
}
