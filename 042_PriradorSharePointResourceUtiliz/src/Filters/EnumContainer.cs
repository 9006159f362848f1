namespace Prirador.SharePoint.ResourceUtilizationView.Filters
{
    /// <summary>Written from its callers (056's EnumCollection, EnumValueConverter): one enum value with its description.</summary>
    public class EnumContainer
    {
        public object EnumOriginalValue { get; set; }
        public int EnumValue { get; set; }
        public string EnumDescription { get; set; }
    }
}
