namespace Prirador.SharePoint.Activities.v4.ServiceModel.Model
{
    /// <summary>A service's request model (defined nowhere; written from its 36 implementations): checks and cleans itself.</summary>
    public interface IRequestData
    {
        void Validate();
    }
}
